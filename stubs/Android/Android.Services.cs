// Stand-in for the Android platform: Android.Media, Android.Net, Android.Provider, Android.Bluetooth, Android.Webkit,
// Android.Database.Sqlite, Android.Hardware.Display, Android.Gms.Common and Android.Manifest as 003 calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Android.App;
using Android.Content;

namespace Android.Media
{
    public enum AudioContentType { Music = 2 }
    public enum AudioUsageKind { Alarm = 4 }
    [Flags]
    public enum AudioFlags { AudibilityEnforced = 1 }
    public enum Stream { Alarm = 4, Notification = 5 }
    [Flags]
    public enum VolumeNotificationFlags { None = 0 }
    public enum RingtoneType { Notification = 2 }

    public class AudioAttributes : Java.Lang.Object
    {
        public AudioContentType ContentType { get; private set; }
        public AudioUsageKind Usage { get; private set; }
        public AudioFlags Flags { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly AudioAttributes attributes = new AudioAttributes();

            public Builder SetContentType(AudioContentType contentType) { attributes.ContentType = contentType; return this; }
            public Builder SetUsage(AudioUsageKind usage) { attributes.Usage = usage; return this; }
            public Builder SetFlags(AudioFlags flags) { attributes.Flags = flags; return this; }
            /// <summary>
            /// Build hands back the builder's single instance, so setters called after Build still
            /// change that AudioAttributes; Android builds a new, fixed object.
            /// </summary>
            public AudioAttributes Build() => attributes;
        }
    }

    public class AudioManager : Java.Lang.Object
    {
        /// <summary>
        /// Every stream has this one maximum here, while Android's maximum depends on the device
        /// and stream; SetStreamVolume caps values at the top but not at the bottom.
        /// </summary>
        const int MaxVolume = 15;
        readonly Dictionary<Stream, int> volumes = new Dictionary<Stream, int>();

        public IReadOnlyDictionary<Stream, int> Volumes => volumes;

        public void SetStreamVolume(Stream streamType, int index, VolumeNotificationFlags flags) => volumes[streamType] = Math.Min(index, MaxVolume);

        public int GetStreamMaxVolume(Stream streamType) => MaxVolume;
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/notification_sound");
    }

    /// <summary>Plays nothing; keeps the source and whether it is playing (AndroidHost lists players that play).</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        static readonly List<MediaPlayer> playing = new List<MediaPlayer>();

        public static IReadOnlyList<MediaPlayer> Playing { get { lock (playing) return playing.ToList(); } }

        bool prepared;

        public Android.Net.Uri DataSource { get; private set; }
        public AudioAttributes AudioAttributes { get; private set; }
        public bool Looping { get; set; }
        public bool IsPlaying { get; private set; }

        public void SetAudioAttributes(AudioAttributes attributes) => AudioAttributes = attributes;

        public void SetDataSource(Context context, Android.Net.Uri uri) => DataSource = uri;

        public void Prepare()
        {
            if (DataSource == null) throw new Java.Lang.Exception("IllegalStateException: no data source");
            prepared = true;
        }

        public void Start()
        {
            if (!prepared) throw new Java.Lang.Exception("IllegalStateException: not prepared");
            IsPlaying = true;
            lock (playing) if (!playing.Contains(this)) playing.Add(this);
        }

        public void Stop()
        {
            IsPlaying = false;
            prepared = false;
            lock (playing) playing.Remove(this);
        }

        public void Reset()
        {
            Stop();
            DataSource = null;
        }

        /// <summary>
        /// Release only resets the player here, so it can be given a source and prepared again;
        /// Android's released player cannot be used again.
        /// </summary>
        public void Release() => Reset();
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string value;

        Uri(string value) { this.value = value; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => value;
    }

    public enum ConnectivityType { Wifi = 1, Dummy = 8, Ethernet = 9 }

    public class NetworkInfo : Java.Lang.Object
    {
        public ConnectivityType Type { get; set; }
        public string TypeName { get; set; }
        public bool IsConnected { get; set; }
    }

    /// <summary>Reports this machine's network: an Ethernet-like connection that is up when any interface is.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>Set to report a given network (null: this machine's state).</summary>
        public NetworkInfo Override { get; set; }

        public NetworkInfo ActiveNetworkInfo
        {
            get
            {
                if (Override != null) return Override;
                return NetworkInterface.GetIsNetworkAvailable()
                    ? new NetworkInfo { Type = ConnectivityType.Ethernet, TypeName = "ETHERNET", IsConnected = true }
                    : null;
            }
        }
    }
}

namespace Android.Net.Wifi
{
    public class WifiInfo : Java.Lang.Object
    {
        public string SSID { get; set; }
        public int Rssi { get; set; }
    }

    public class WifiManager : Java.Lang.Object
    {
        public WifiInfo ConnectionInfo { get; set; } = new WifiInfo { SSID = "<unknown ssid>", Rssi = -127 };

        /// <summary>Android's formula: maps -100..-55 dBm onto 0..numLevels-1.</summary>
        public static int CalculateSignalLevel(int rssi, int numLevels)
        {
            const int min = -100, max = -55;
            if (rssi <= min) return 0;
            if (rssi >= max) return numLevels - 1;
            return (int)((float)(rssi - min) * (numLevels - 1) / (max - min));
        }
    }
}

namespace Android.Provider
{
    /// <summary>System settings read from AndroidHost.SystemSettings.</summary>
    public static class Settings
    {
        /// <summary>
        /// Secure, Global and System all read the one AndroidHost.SystemSettings table, where
        /// Android keeps a table for each; the ContentResolver argument is ignored.
        /// </summary>
        static string Get(string name) => AndroidHost.SystemSettings.TryGetValue(name, out var v) ? v : null;

        static int GetInt(string name, int def) => int.TryParse(Get(name), out var v) ? v : def;

        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(ContentResolver resolver, string name) => Settings.Get(name);
        }

        public static class Global
        {
            public const string AutoTime = "auto_time";
            public const string AirplaneModeOn = "airplane_mode_on";

            public static int GetInt(ContentResolver cr, string name, int def) => Settings.GetInt(name, def);
        }

        public static class System
        {
            public static int GetInt(ContentResolver cr, string name, int def) => Settings.GetInt(name, def);
        }
    }
}

namespace Android.Bluetooth
{
    public class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();
    }

    /// <summary>Holds the paired devices the host adds (Bond).</summary>
    public class BluetoothAdapter : Java.Lang.Object
    {
        readonly List<BluetoothDevice> bonded = new List<BluetoothDevice>();

        public ICollection<BluetoothDevice> BondedDevices { get { lock (bonded) return bonded.ToList(); } }

        public void Bond(BluetoothDevice device)
        {
            lock (bonded)
            {
                bonded.RemoveAll(d => d.Address == device.Address);
                bonded.Add(device);
            }
        }

        /// <summary>
        /// Any address string is accepted here and gives a new device with no name and no
        /// Connector; Android throws IllegalArgumentException for a malformed address.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address)
        {
            lock (bonded) return bonded.FirstOrDefault(d => d.Address == address) ?? new BluetoothDevice(address, null);
        }
    }

    /// <summary>A device; Connector opens its RFCOMM link (the host's probe); without one, connecting fails as out of range.</summary>
    public class BluetoothDevice : Java.Lang.Object
    {
        public BluetoothDevice(string address, string name)
        {
            Address = address; Name = name;
        }

        public string Address { get; }
        public string Name { get; }
        public Func<BluetoothDevice, (System.IO.Stream Input, System.IO.Stream Output)> Connector { get; set; }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);

        // Hidden API, reached through reflection as "createRfcommSocket".
        BluetoothSocket CreateRfcommSocket(int channel) => new BluetoothSocket(this);
    }

    public class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothDevice device;

        internal BluetoothSocket(BluetoothDevice device) { this.device = device; }

        public bool IsConnected { get; private set; }
        public System.IO.Stream InputStream { get; private set; }
        public System.IO.Stream OutputStream { get; private set; }

        public void Connect()
        {
            if (device.Connector == null)
                throw new Java.IO.IOException("read failed, socket might closed or timeout, read ret: -1");
            (InputStream, OutputStream) = device.Connector(device);
            IsConnected = true;
        }

        public void Close()
        {
            IsConnected = false;
            InputStream?.Dispose();
            OutputStream?.Dispose();
        }
    }
}

namespace Android.Webkit
{
    using Android.Views;

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
        IDictionary<string, string> RequestHeaders { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, System.IO.Stream data)
        {
            MimeType = mimeType; Encoding = encoding; Data = data;
        }

        public string MimeType { get; }
        public string Encoding { get; }
        public System.IO.Stream Data { get; }
    }

    public class WebResourceError : Java.Lang.Object
    {
        public WebResourceError(string description) { Description = description; }

        public string Description { get; }
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowContentAccess { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool DatabaseEnabled { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool LoadsImagesAutomatically { get; set; }
        public bool AppCacheEnabled { get; private set; }

        public void SetAppCacheEnabled(bool flag) => AppCacheEnabled = flag;
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    /// <summary>
    /// No browser engine: a load asks the client's ShouldInterceptRequest first (off the main thread, as Android does),
    /// else fetches the page over HTTP with the given headers and the CookieManager's cookies (keeping the ones the
    /// server sets), keeps its HTML, then reports OnReceivedHttpError / OnPageFinished on the main thread. Scripts are
    /// kept, not run.
    /// </summary>
    public class WebView : ViewGroup
    {
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseCookies = false });
        int loads;

        public WebView(Context context) : base(context) { }

        /// <summary>The page last loaded (null until one arrives) and its HTTP status.</summary>
        public string Html { get; private set; }
        public int StatusCode { get; private set; }

        sealed class Request : IWebResourceRequest
        {
            public Android.Net.Uri Url { get; set; }
            public IDictionary<string, string> RequestHeaders { get; set; }
        }

        void Load(string url, IDictionary<string, string> headers, byte[] postData)
        {
            var load = ++loads;
            var client = Client;
            System.Threading.Tasks.Task.Run(async () =>
            {
                var request = new Request { Url = Android.Net.Uri.Parse(url), RequestHeaders = new Dictionary<string, string>(headers ?? new Dictionary<string, string>()) };
                string html = null;
                var status = 200;
                try
                {
                    var intercepted = client?.ShouldInterceptRequest(this, request);
                    if (intercepted?.Data != null)
                        html = new StreamReader(intercepted.Data).ReadToEnd();
                    else
                    {
                        using (var message = new System.Net.Http.HttpRequestMessage(postData == null ? System.Net.Http.HttpMethod.Get : System.Net.Http.HttpMethod.Post, url))
                        {
                            foreach (var header in request.RequestHeaders)
                                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                            var cookie = CookieManager.Instance.GetCookie(url);
                            if (cookie != null)
                                message.Headers.TryAddWithoutValidation("Cookie", cookie);
                            if (postData != null)
                            {
                                message.Content = new System.Net.Http.ByteArrayContent(postData);
                                message.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                            }
                            using (var response = await http.SendAsync(message))
                            {
                                if (response.Headers.TryGetValues("Set-Cookie", out var set))
                                    CookieManager.Instance.SetCookie(url, string.Join("; ", set.Select(c => c.Split(';')[0])));
                                status = (int)response.StatusCode;
                                html = await response.Content.ReadAsStringAsync();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    status = 0;
                    html = e.Message;
                }
                AndroidHost.MainLooper.Post(() =>
                {
                    if (load != loads) return;
                    Html = html;
                    StatusCode = status;
                    IsLoading = false;
                    if (status == 0)
                        client?.OnReceivedError(this, request, new WebResourceError(html));
                    else if (status >= 400)
                        client?.OnReceivedHttpError(this, request, new WebResourceResponse("text/html", "utf-8", new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html ?? ""))));
                    client?.OnPageFinished(this, url);
                });
            });
        }

        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient Client { get; private set; }
        public string Url { get; private set; }
        public IDictionary<string, string> LastHeaders { get; private set; }
        public byte[] LastPostData { get; private set; }
        public List<(string Script, IValueCallback Callback)> Scripts { get; } = new List<(string, IValueCallback)>();
        public bool IsLoading { get; private set; }

        public void SetWebViewClient(WebViewClient client) => Client = client;

        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
            Url = url; LastHeaders = additionalHttpHeaders; LastPostData = null; IsLoading = true;
            Load(url, additionalHttpHeaders, null);
        }

        public void PostUrl(string url, byte[] postData)
        {
            Url = url; LastHeaders = null; LastPostData = postData; IsLoading = true;
            Load(url, null, postData ?? new byte[0]);
        }

        public void Reload()
        {
            IsLoading = Url != null;
            if (Url != null) Load(Url, LastHeaders, LastPostData);
        }

        /// <summary>
        /// Only IsLoading is cleared; a fetch under way still finishes, sets Html and StatusCode,
        /// and calls OnPageFinished, where Android stops the load.
        /// </summary>
        public void StopLoading() => IsLoading = false;

        /// <summary>
        /// The script is only stored and the callback is never called, where Android runs the
        /// script and calls back with its result on the main thread.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback) => Scripts.Add((script, resultCallback));
    }

    /// <summary>Cookies by URL, kept in memory.</summary>
    public class CookieManager : Java.Lang.Object
    {
        readonly Dictionary<string, string> cookies = new Dictionary<string, string>();

        public static CookieManager Instance { get; } = new CookieManager();

        public bool AcceptCookie { get; private set; } = true;

        /// <summary>
        /// The flag is only stored; Load sends and keeps cookies whatever it says, unlike Android,
        /// where false stops cookies.
        /// </summary>
        public void SetAcceptCookie(bool accept) => AcceptCookie = accept;

        /// <summary>
        /// Empty body: the setting is dropped, where Android sets the third-party cookie policy for
        /// that WebView.
        /// </summary>
        public void SetAcceptThirdPartyCookies(WebView webview, bool accept) { }

        public void RemoveAllCookie()
        {
            lock (cookies) cookies.Clear();
        }

        /// <summary>Stores a cookie for the URL's host (the page's Set-Cookie, as the host's web client reports it).</summary>
        public void SetCookie(string url, string value)
        {
            // Each call replaces every cookie kept for the host with this string, ignoring path
            // and cookie name; Android adds or updates just the cookie named in the value.
            lock (cookies) cookies[new System.Uri(url).Host] = value;
        }

        public string GetCookie(string url)
        {
            lock (cookies) return System.Uri.TryCreate(url, UriKind.Absolute, out var u) && cookies.TryGetValue(u.Host, out var v) ? v : null;
        }
    }
}

namespace Android.Database.Sqlite
{
    public interface ICursorFactory { }

    public class SQLiteDatabase : Java.Lang.Object
    {
    }

    public abstract class SQLiteOpenHelper : Java.Lang.Object
    {
        protected SQLiteOpenHelper(Context context, string name, ICursorFactory factory, int version)
        {
            DatabaseName = name; Version = version;
        }

        public string DatabaseName { get; }
        public int Version { get; }

        public abstract void OnCreate(SQLiteDatabase db);

        public abstract void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion);
    }
}

namespace Android.Hardware.Display
{
    public class DisplayManager : Java.Lang.Object
    {
        readonly Android.Views.Display[] displays = { new Android.Views.Display() };

        public Android.Views.Display[] GetDisplays() => displays;
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        /// <summary>The Play Services state the host reports (ConnectionResult code).</summary>
        public int Availability { get; set; } = ConnectionResult.Success;

        public int IsGooglePlayServicesAvailable(Context context) => Availability;

        public string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : errorCode == ConnectionResult.ServiceMissing ? "SERVICE_MISSING" : "UNKNOWN_ERROR_CODE(" + errorCode + ")";
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string Camera = "android.permission.CAMERA";
            public const string AccessNotificationPolicy = "android.permission.ACCESS_NOTIFICATION_POLICY";
            public const string SystemAlertWindow = "android.permission.SYSTEM_ALERT_WINDOW";
            public const string AccessWifiState = "android.permission.ACCESS_WIFI_STATE";
            public const string ChangeWifiState = "android.permission.CHANGE_WIFI_STATE";
            public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string NearbyWifiDevices = "android.permission.NEARBY_WIFI_DEVICES";
            public const string AccessBackgroundLocation = "android.permission.ACCESS_BACKGROUND_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string ScheduleExactAlarm = "android.permission.SCHEDULE_EXACT_ALARM";
        }
    }
}
