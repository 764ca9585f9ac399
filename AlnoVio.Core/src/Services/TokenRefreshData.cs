/*
 * Carries an auth token, a refresh token and an account name together.
 */
namespace AlnoVio.Core.Services
{
    public class TokenRefreshData
    {
        public string AuthToken { get; set; }

        public string RefreshToken { get; set; }

        public string AccountName { get; set; }
    }
}
