// Stand-in for the Android halves of plug-ins 003 initialises: Plugin.CurrentActivity, and the Platform hooks of
// NativeMedia and Xamarin.Essentials (their shared halves are in stubs/Plugins).
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        sealed class CurrentActivityImplementation : ICurrentActivity
        {
            public Activity Activity { get; set; }
        }
    }
}

namespace NativeMedia
{
    /// <summary>The activity NativeMedia starts its pickers from; results come back through OnActivityResult.</summary>
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;

        /// <summary>NativeMedia starts no activity for a result on this machine (its pickers are the device program's), so none is its own.</summary>
        public static bool CheckCanProcessResult(int requestCode, Result resultCode, Intent intent) => false;

        public static void OnActivityResult(int requestCode, Result resultCode, Intent intent) { }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;

        /// <summary>Essentials' own permission requests do not go through the activity here (stubs/Plugins answers them), so there is nothing to complete.</summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }
}
