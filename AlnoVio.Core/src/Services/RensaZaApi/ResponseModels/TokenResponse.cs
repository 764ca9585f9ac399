/*
 * Reads an authorized flag and a message by name; an absent authorized key means false.
 */
namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class TokenResponse
    {
        public bool Authorized { get; set; }

        public string Message { get; set; }
    }
}
