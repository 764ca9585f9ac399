/*
 * Listens for the system broadcast sent when the exact-alarm scheduling permission changes state.
 * On receipt it logs whether the Xamarin.Forms app is live in this process, the installed package
 * version, and a warning that rescheduling is possible; nothing is scheduled or resolved here.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using AlnoVio.Cross.Droid.BackgroundTasks;
using Xamarin.Forms;
using AlnoVio.Logging;

namespace AlnoVio.Cross.Droid.Alarm
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new[] { "android.app.action.SCHEDULE_EXACT_ALARM_PERMISSION_STATE_CHANGED" })]

    public class AlarmPermissionBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            bool isAppRunning = true;
            // A non-null Forms Application.Current is taken to mean the app is running in this
            // process.
            isAppRunning = Xamarin.Forms.Application.Current != null; //if the app is running, let's use it's DI container to resolve dependencies

            Initialize(isAppRunning);

            Logger.Warn($"Rescheduling is now possible...");      
        }

        private async void Initialize(bool isAppRunning)
        {
            Logger.Info($"AlarmPermissionBroadcastReceiver Application is in the background.");
            // Default flags fetch the basic package info, which supplies the version name and code
            // that the next log line records.
            var packageInfo = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, default(PackageInfoFlags));
            Logger.Info($"Alarm Permissions Changed - Starting App Version Check {packageInfo.VersionName} ({packageInfo.VersionCode})");


            if (isAppRunning)
            {
                Logger.Info($"AlarmPermissioncastReceiver - App is running");
            }
            else
            {
                Logger.Info($"AlarmPermissionBroadcastReceiver - App is NOT running");
            }
        }

    }
}
