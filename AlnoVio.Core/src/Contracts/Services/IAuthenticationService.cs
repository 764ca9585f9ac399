/*
 * Declares two parameterless delegates for sync notifications and the authentication contract.
 * That contract stores credentials either from a QR account and token or from an account name,
 * username and password. It can also migrate an account from an invite code and reset tokens.
 */
using System.Net.Http;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using Xamarin.Essentials;

namespace AlnoVio.Core.Contracts.Services
{
    public delegate void SynchronizationCompleted();
    public delegate void SynchronizationStarted();

	public interface IAuthenticationService
    {
        event SynchronizationCompleted OnSynchronizationCompleted;
        event SynchronizationCompleted OnSynchronizationStarted;
        event AuthenticationServiceChanged OnAuthenticationServiceChanged;
        /// <summary>
        /// displayGui and clearAuthHeadersIfUnsuccessful both default to true, so a caller must
        /// pass false to turn either one off.
        /// </summary>
        Task<bool> QR_Save(string AccountName, string QR_AuthToken, string QR_Account, bool displayGui = true, bool clearAuthHeadersIfUnsuccessful = true);
        Task Save(string AccountName, string Username, string Password);
        Task<bool> MigrateAccount(string inviteCode, string qrAccountName, bool displayGui = true);
        /// <summary>
        /// Takes both an auth token and a refresh token in one call.
        /// </summary>
        Task<bool> ResetToken(string authToken, string refreshToken, bool displayGui = true);
    }
}
