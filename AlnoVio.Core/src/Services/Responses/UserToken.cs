/*
 * Holds an auth token, a refresh token and three expiry times; nothing here computes or checks
 * them, so callers fill and compare them.
 */
using System;

namespace AlnoVio.Core.Services.Responses
{
    public class UserToken
    {

        public UserToken()
        {
            
        }

        public string AuthToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime AuthTokenExpiration { get; set; }
        public DateTime MidPointExpiration { get; set; }
        public DateTime RefreshTokenExpiration  { get; set; }
    }
}
