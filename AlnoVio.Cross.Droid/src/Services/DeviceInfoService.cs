/*
 * Fills the shared device diagnostics record with Android-specific figures and supplies the
 * Android secure ID as the device identifier. The figures are uptime since boot, memory sizes from
 * the native heap and the Java runtime, and details of the active network. GetDeviceDiagnostics
 * starts from the base class record and then calls static network helpers, each of which asks the
 * connectivity manager for the active network on its own. The signal strength read there is passed
 * on to be turned into a percentage, so both Wi-Fi signal fields come from the same reading.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Provider;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using Java.Lang;
using Exception = System.Exception;

namespace AlnoVio.Cross.Droid.Services
{
    internal class DeviceInfoService : DeviceInfoServiceBase
    {
        public DeviceInfoService(ISettingsService settingsService) : base(settingsService)
        {
        }

        public override string UniqueDeviceId => GetUniqueDeviceId();

        public override DeviceDiagnostics GetDeviceDiagnostics()
        {
            var diagnostics = base.GetDeviceDiagnostics();

            var context = Application.Context;

            // ElapsedRealtime counts milliseconds since boot, including time in deep sleep, so
            // uptime keeps growing while the device sleeps.
            diagnostics.Uptime = TimeSpan.FromMilliseconds(SystemClock.ElapsedRealtime());

            long totalMem = Runtime.GetRuntime().TotalMemory();
            long freeMem = Runtime.GetRuntime().FreeMemory();
            long maxMem = Runtime.GetRuntime().MaxMemory();

            // Used memory is what the Java runtime has reserved minus what is still free in that
            // reservation; it does not include the native heap figures below.
            long usedMem = totalMem - freeMem;
            // Dividing by 1048576 (1024 × 1024) turns bytes into megabytes, e.g. 3145728 bytes
            // gives 3.0.
            diagnostics.AllocatedRam = Debug.NativeHeapAllocatedSize / 1048576.0;
            diagnostics.AvailableRam = Debug.NativeHeapSize / 1048576.0;
            diagnostics.FreeRam = Debug.NativeHeapFreeSize / 1048576.0;

            diagnostics.TotalRam = Runtime.GetRuntime().TotalMemory() / 1048576.0;
            diagnostics.UsedRam = usedMem / 1048576.0;

            diagnostics.NetworkName = GetNetworkName(context);
            // No context or no active network yields Dummy, which makes this false instead of
            // throwing.
            diagnostics.IsConnectionWifi = GetConnectivityType(context) == ConnectivityType.Wifi;

            var rssi = GetNetworkRssi(context);
            diagnostics.ConnectionRssi = rssi;
            diagnostics.ConnectionRssiAsPercentage = GetNetworkRssiAsPercentage(rssi);

            return diagnostics;
        }

        private static ConnectivityType GetConnectivityType(Context context)
        {
            if (context == null)
            {
                return ConnectivityType.Dummy;
            }

            var connectivityManager = context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
            var activeConnection = connectivityManager?.ActiveNetworkInfo;
            if (activeConnection == null)
            {
                return ConnectivityType.Dummy;
            }

            return activeConnection.Type;
        }

        private static string GetNetworkName(Context context)
        {
            var networkName = new StringBuilder();

            var connectivityManager = context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
            var activeNetwork = connectivityManager?.ActiveNetworkInfo;

            if (activeNetwork == null)
            {
                networkName.Append(AppResources.NetworkDisconnected);
                return networkName.ToString();
            }

            // The name starts with the type name, may gain the SSID in brackets for Wi-Fi, and
            // gets a trailing disconnected marker when a network exists but is not connected.
            networkName.Append(activeNetwork.TypeName);
            if (activeNetwork.Type == ConnectivityType.Wifi)
            {
                var wifiManager = context.GetSystemService(Context.WifiService) as WifiManager;
                var ssid = wifiManager?.ConnectionInfo?.SSID;
                if (!string.IsNullOrEmpty(ssid))
                {
                    networkName.Append(" (" + ssid + ")");
                }
            }

            if (activeNetwork.IsConnected == false)
            {
                networkName.Append(" " + AppResources.NetworkDisconnected);
            }

            return networkName.ToString();
        }

        private static int? GetNetworkRssi(Context context)
        {
            var connectivityManager = context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
            var activeConnection = connectivityManager?.ActiveNetworkInfo;
            // Only Wi-Fi gives an RSSI here; a mobile connection or no network returns null, and
            // the percentage then stays null too.
            if (activeConnection != null && activeConnection.Type == ConnectivityType.Wifi)
            {
                var wifiManager = context.GetSystemService(Context.WifiService) as WifiManager;
                var rssi = wifiManager?.ConnectionInfo?.Rssi;
                return rssi;
            }

            return null;
        }

        private static int? GetNetworkRssiAsPercentage(int? rssi)
        {
            if (!rssi.HasValue)
            {
                return null;
            }

            // Asking for 101 levels maps the RSSI onto 0 to 100, so the level reads directly as a
            // percentage.
            var rssiAsPercent = WifiManager.CalculateSignalLevel(rssi.Value, 101);
            return rssiAsPercent;
        }

        private static string GetUniqueDeviceId()
        {
            try
            {
                var context = Application.Context;
                var id = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.AndroidId);
                return id;
            }
            catch (Exception ex)
            {
                // Any failure reading the secure ID is logged and turned into null, so users of
                // UniqueDeviceId must handle a missing ID.
                Logger.Error("Unable to get unique device ID from Android using Secure.AndroidId: " + ex.Message);

                return null;
            }
        }
    }
}
