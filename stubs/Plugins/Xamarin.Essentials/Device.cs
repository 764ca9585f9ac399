// Stand-in for Xamarin.Essentials MainThread, DeviceInfo, AppInfo, DeviceDisplay and Launcher, answering for
// this machine and the tablet the device program plays.
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        /// <summary>Runs the action on Xamarin.Forms' main thread.</summary>
        public static void BeginInvokeOnMainThread(Action action) => Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
    }

    public static class DeviceInfo
    {
        public static Version Version => Environment.OSVersion.Version;
    }

    public static class AppInfo
    {
        private static readonly AssemblyName Entry = (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName();

        public static string PackageName { get; private set; } = Entry.Name;
        public static string VersionString { get; private set; } = Entry.Version.ToString(3);
        public static string BuildString { get; private set; } = Entry.Version.Revision.ToString();

        /// <summary>Set by the device program from the app's manifest (package, versionName, versionCode).</summary>
        public static void Set(string packageName, string versionString, string buildString)
        {
            PackageName = packageName;
            VersionString = versionString;
            BuildString = buildString;
        }
    }

    public struct DisplayInfo
    {
        public DisplayInfo(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>The played tablet's screen in pixels (portrait); the device program may set another.</summary>
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(1200, 1920);
    }

    public static class Launcher
    {
        /// <summary>Raised with the address the app opens in another app; the device program shows it.</summary>
        public static event Action<string> Opened;

        public static Task<bool> TryOpenAsync(string uri)
        {
            var handler = Opened;
            handler?.Invoke(uri);
            return Task.FromResult(handler != null);
        }
    }
}
