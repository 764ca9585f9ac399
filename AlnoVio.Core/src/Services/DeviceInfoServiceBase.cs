/*
 * Supplies device facts that platform subclasses can override, a device identifier kept in
 * settings, network reachability checks, and the API base address. GetBaseUrl picks the address
 * from the override setting, then the given or stored account name, then the default host;
 * GetBaseUrlWithEndingSlash, GetBaseUri and IsApiReachable all build on it.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Logging;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Device facts shared by the platform heads, and the address of the account's API: the account
    /// name is the host's first label (https://{account}.vendor.example/). The ApiBaseUrlOverride
    /// setting, when set, is used as the address instead.
    /// </summary>
    public class DeviceInfoServiceBase : IDeviceInfoService
    {
        /// <summary>
        /// Settings key of the device identifier used when the platform has none of its own.
        /// </summary>
        private const string DeviceIdentifierKey = "DeviceIdentifier";

        /// <summary>
        /// Shared with subclasses; it also holds the device identifier.
        /// </summary>
        protected readonly ISettingsService SettingsService;

        public DeviceInfoServiceBase(ISettingsService settingsService)
        {
            SettingsService = settingsService;
        }

        public virtual Version OsVersion => Environment.OSVersion.Version;

        public virtual string Platform => Xamarin.Forms.Device.RuntimePlatform;

        public virtual bool IsConnected => NetworkInterface.GetIsNetworkAvailable();

        [Obsolete("Use UniqueDeviceId instead")]
        public string DeviceId => UniqueDeviceId;

        public virtual string UniqueDeviceId
        {
            get
            {
                // Created on first read and stored, so later reads return the same id until
                // ResetIdentifier replaces it.
                var id = SettingsService.GetString(DeviceIdentifierKey, null);
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString();
                    SettingsService.AddOrUpdate(DeviceIdentifierKey, id, null);
                }
                return id;
            }
        }

        public void ResetIdentifier(string identifier = null)
        {
            // An empty or null argument stores a fresh GUID instead.
            SettingsService.AddOrUpdate(DeviceIdentifierKey, string.IsNullOrEmpty(identifier) ? Guid.NewGuid().ToString() : identifier, null);
        }

        public virtual DeviceDiagnostics GetDeviceDiagnostics()
        {
            // Falls back to this library's assembly when there is no entry assembly; the first
            // three version parts become AppVersion and the revision becomes AppBuild.
            var name = (Assembly.GetEntryAssembly() ?? typeof(DeviceInfoServiceBase).Assembly).GetName();
            return new DeviceDiagnostics
            {
                AppVersion = name.Version?.ToString(3),
                AppBuild = name.Version?.Revision.ToString()
            };
        }

        public async Task<bool> IsApiReachable(string apiAddress = null)
        {
            // apiAddress is handed over as an account name, so the check requests the version
            // route under the address GetBaseUrl would produce.
            var baseUrl = GetBaseUrlWithEndingSlash(apiAddress);
            return baseUrl != null && await IsUrlReachable(baseUrl + ApiV3Routes.Version);
        }

        /// <summary>
        /// The url may be a host or a full URL (its host is checked).
        /// </summary>
        public async Task<bool> IsPortOpen(string url, int port, bool isUdp = false)
        {
            // A string that parses as an absolute URL yields its host; anything else is used as
            // the host itself.
            var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
            try
            {
                if (isUdp)
                {
                    // UDP has no handshake, so true here only means a datagram could be sent, not
                    // that anything listens.
                    using (var udp = new UdpClient())
                    {
                        udp.Connect(host, port);
                        await udp.SendAsync(new byte[1], 1);
                        return true;
                    }
                }
                using (var tcp = new TcpClient())
                {
                    var connect = tcp.ConnectAsync(host, port);
                    // The connect attempt races a five-second delay; true only when it finished
                    // first and the socket is connected, so a faulted connect also gives false.
                    return await Task.WhenAny(connect, Task.Delay(5000)) == connect && tcp.Connected;
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"Port {port} on {host} is not open: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> IsUrlReachable(string url)
        {
            try
            {
                // Any 2xx reply counts as reachable; a timeout after 30 seconds, a network error
                // or any other status gives false.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Add("User-Agent", "alnovio");
                    request.Headers.Add("X-Brirevan-Agent", "alnovio");
                    using (var response = await client.SendAsync(request))
                    {
                        return response.IsSuccessStatusCode;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"{url} is not reachable: {ex.Message}");
                return false;
            }
        }

        public Uri GetBaseUri(string accountName = null)
        {
            // Null when the built address is not a valid absolute URI.
            return Uri.TryCreate(GetBaseUrlWithEndingSlash(accountName), UriKind.Absolute, out var uri) ? uri : null;
        }

        /// <summary>
        /// With no account name given, the stored one is used; with none stored either, the default
        /// API host.
        /// </summary>
        public string GetBaseUrl(string accountName = null)
        {
            var overrideUrl = SettingsService.GetString(SettingsKeys.ApiBaseUrlOverride, null);
            if (!string.IsNullOrEmpty(overrideUrl))
            {
                // Trailing slashes are trimmed so GetBaseUrlWithEndingSlash appends exactly one.
                return overrideUrl.TrimEnd('/');
            }

            var account = string.IsNullOrEmpty(accountName) ? SettingsService.GetString(SettingsKeys.AccountName, null) : accountName;
            if (string.IsNullOrEmpty(account))
            {
                return "https://" + SettingsKeys.RensaZaDefault;
            }
            // The account name is trimmed and lower-cased into the first host label, e.g. " North
            // " becomes north.
            return $"https://{account.Trim().ToLowerInvariant()}.{SettingsKeys.RensaZaUrl}";
        }

        public string GetBaseUrlWithEndingSlash(string accountName = null)
        {
            return GetBaseUrl(accountName) + "/";
        }
    }
}
