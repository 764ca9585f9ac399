// Stand-in for the Android platform: Android.Content, Android.Content.PM and Android.Content.Res as 003 calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string AudioService = "audio";
        public const string ConnectivityService = "connectivity";
        public const string WifiService = "wifi";
        public const string BluetoothService = "bluetooth";
        public const string KeyguardService = "keyguard";
        public const string DisplayService = "display";
        public const string UserService = "user";

        public virtual Java.Lang.Object GetSystemService(string name) => AndroidHost.GetSystemService(name);

        /// <summary>Recorded for the host (AndroidHost.StartedActivities / ActivityStarted).</summary>
        public virtual void StartActivity(Intent intent) => AndroidHost.RecordStartActivity(intent);

        /// <summary>
        /// Always returns null, where Android returns the first sticky broadcast that matches the
        /// filter; the receiver and filter are only handed to AndroidHost.
        /// </summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            AndroidHost.Register(receiver, filter);
            return null;
        }

        /// <summary>
        /// Only checks the permission name against AndroidHost.GrantedPermissions; pid and uid are
        /// ignored, where Android checks the permission for that process and user.
        /// </summary>
        public virtual Permission CheckPermission(string permission, int pid, int uid) =>
            AndroidHost.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;

        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual string PackageName => AndroidHost.PackageName;
        public virtual ApplicationInfo ApplicationInfo => new ApplicationInfo { PackageName = AndroidHost.PackageName };
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;
        public virtual Resources Resources => Resources.Instance;
        public virtual AssetManager Assets => AssetManager.Instance;
        public virtual Context ApplicationContext => AndroidHost.Application;
    }

    public class ContextWrapper : Context
    {
    }

    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ActionPowerConnected = "android.intent.action.ACTION_POWER_CONNECTED";
        public const string ActionPowerDisconnected = "android.intent.action.ACTION_POWER_DISCONNECTED";
        public const string ActionShutdown = "android.intent.action.ACTION_SHUTDOWN";
        public const string ActionAirplaneModeChanged = "android.intent.action.AIRPLANE_MODE";
        public const string ActionScreenOn = "android.intent.action.SCREEN_ON";
        public const string ActionScreenOff = "android.intent.action.SCREEN_OFF";
        public const string ActionBatteryLow = "android.intent.action.BATTERY_LOW";
        public const string ActionTimeChanged = "android.intent.action.TIME_SET";
        public const string ActionTimezoneChanged = "android.intent.action.TIMEZONE_CHANGED";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        readonly List<string> categories = new List<string>();

        public Intent() { }

        public Intent(string action) { Action = action; }

        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

        /// <summary>An explicit intent for the component class.</summary>
        public Intent(Context packageContext, Type type) { ComponentType = type; }

        public string Action { get; set; }
        public string Type { get; set; }
        public Android.Net.Uri Data { get; private set; }
        public ActivityFlags Flags { get; private set; }
        /// <summary>The component class the intent targets.</summary>
        public Type ComponentType { get; }
        public IReadOnlyList<string> Categories => categories;
        /// <summary>The extras by key (int, string or bool values).</summary>
        public IReadOnlyDictionary<string, object> ExtraValues => extras;

        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }

        public Intent PutExtras(Intent src)
        {
            foreach (var e in src.extras) extras[e.Key] = e.Value;
            return this;
        }

        public Intent SetAction(string action) { Action = action; return this; }
        /// <summary>
        /// Categories here keep their order and any duplicates, and FilterEquals compares them in
        /// sequence; Android keeps them as a set.
        /// </summary>
        public Intent AddCategory(string category) { categories.Add(category); return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }

        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public bool HasExtra(string name) => extras.ContainsKey(name);

        /// <summary>Same action, data, type, component and categories (extras do not count), as Android matches intents.</summary>
        public bool FilterEquals(Intent other) =>
            other != null && Action == other.Action && Type == other.Type && ComponentType == other.ComponentType
            && Data?.ToString() == other.Data?.ToString() && categories.SequenceEqual(other.categories);
    }

    [Flags]
    public enum ActivityFlags
    {
        NoUserAction = 262144, SingleTop = 536870912, NewTask = 268435456, ClearTop = 67108864,
        FromBackground = 4, ReorderToFront = 131072,
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();

        public IReadOnlyList<string> Actions => actions;

        /// <summary>
        /// Adding an action twice stores it twice here; Android's IntentFilter skips an action it
        /// already has.
        /// </summary>
        public void AddAction(string action) => actions.Add(action);

        public bool HasAction(string action) => actions.Contains(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }

        public int Which { get; }
    }

    public class ActivityNotFoundException : Java.Lang.Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    [Flags]
    public enum PackageInfoFlags { None = 0 }

    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        /// <summary>This app's package only, with the version the host gives it.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Any package other than AndroidHost.PackageName throws NameNotFoundException, even
            // one Android would report as installed.
            if (packageName != AndroidHost.PackageName)
                throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionName = AndroidHost.VersionName, VersionCode = AndroidHost.VersionCode };
        }

        /// <summary>
        /// The intent has no target component and no ActivityFlags, where Android's launch intent
        /// names the launcher activity and sets NewTask.
        /// </summary>
        public Intent GetLaunchIntentForPackage(string packageName) =>
            packageName == AndroidHost.PackageName ? new Intent("android.intent.action.MAIN").AddCategory(Intent.CategoryLauncher) : null;

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
    }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();
    }

    /// <summary>The app's assets: files under AndroidHost.AssetsDirectory.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        public Stream Open(string fileName) => File.OpenRead(Path.Combine(AndroidHost.AssetsDirectory, fileName));
    }
}
