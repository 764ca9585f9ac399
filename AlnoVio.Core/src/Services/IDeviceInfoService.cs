using System;
using System.Threading.Tasks;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Facts about the device and its network reachability.
    /// </summary>
    public interface IDeviceInfoService
    {
        Version OsVersion { get; }
        string Platform { get; }
        bool IsConnected { get; }

        /// <summary>
        /// Kept only for old callers; new code reads UniqueDeviceId.
        /// </summary>
        [Obsolete("Use UniqueDeviceId instead")]
        string DeviceId { get; }

        string UniqueDeviceId { get; }

        /// <summary>
        ///     Resets the device identifier.
        ///     If an identifier is supplied, it will be ensured that the identifier is set to that value.
        /// </summary>
        /// <param name="identifier">The new identifier.</param>
        void ResetIdentifier(string identifier = null);

        DeviceDiagnostics GetDeviceDiagnostics();

        /// <summary>
        ///     Does a network call to the api using URL specified in URLS.CS. This method will not use Baseurl from settings.
        /// </summary>
        /// <param name="apiAddress">API Address to test against. If null, will use API URL from URLS.CS</param>
        Task<bool> IsApiReachable(string apiAddress = null);

        /// <summary>
        /// Checks TCP unless isUdp is true.
        /// </summary>
        Task<bool> IsPortOpen(string url, int port, bool isUdp = false);

        Task<bool> IsUrlReachable(string url);

        /// <summary>
        /// If accountName is null the implementation picks the account; the same applies to the two
        /// URL methods below.
        /// </summary>
        Uri GetBaseUri(string accountName = null);

        string GetBaseUrl(string accountName = null);

        /// <summary>
        /// Same value as GetBaseUrl but always ends with "/", so relative paths can be added
        /// directly.
        /// </summary>
        string GetBaseUrlWithEndingSlash(string accountName = null);
    }
}
