/*
 * Reads a token payload's user id, refresh token and exp expiry; the expiry stays a raw long and
 * is not converted to a date here.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class JwtToken
    {
        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("exp")]
        public long Expiration { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
