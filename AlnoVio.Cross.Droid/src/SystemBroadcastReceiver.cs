/*
 * Logs system broadcasts about power, shutdown, airplane mode, screen, battery, idle, power save,
 * time and time zone, and acts on three of them. Entering device idle mode schedules a sync
 * through the maintenance service. A clock change resets the system time tracker and, while the
 * Forms app runs, refreshes the time service. A time zone change is passed on to the running App.
 * Services come from the service locator, except that with no running app a new
 * AndroidSystemTimeService handles the reset.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlnoVio.Cross.Droid
{
    public class SystemBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // Test for null intent
            if (intent == null)
            {
                Logger.Warn("[SystemBroadcastReceiver.OnReceive()] received NULL Intent.");
                return;
            }

            // Get Intent Action for easier comparison
            var action = intent.Action;
            Logger.Info($"[SystemBroadcastReceiver.OnReceive()]....intent.Action: {intent.Action}");

            // Each action matches at most one branch; an action not listed is only logged above.
            if (action == Intent.ActionPowerConnected)
            {
                Logger.Info("[SystemBroadcastReceiver.OnReceive()] Power connected.");
            }
            else if (action == Intent.ActionPowerDisconnected)
            {
                Logger.Info("[SystemBroadcastReceiver.OnReceive()] Power disconnected.");
            }
            else if (action == Intent.ActionShutdown)
            {
                Logger.Info("[SystemBroadcastReceiver.OnReceive()] Device shut down.");
            }
            else if (action == Android.Content.Intent.ActionAirplaneModeChanged)
            {
                // AIRPLANE_MODE_ON is read with a default of 0, so any positive value is logged as
                // "on".
                int airplaneMode = Android.Provider.Settings.System.GetInt(context.ContentResolver, Settings.Global.AirplaneModeOn, 0);
                string modeText = airplaneMode > 0 ? "on" : "off";
                Logger.Info($"[SystemBroadcastReceiver.OnReceive()] Airplane mode changed, now {modeText}.");
            }
            else if (action == Intent.ActionScreenOn)
            {
                Logger.Info("[SystemBroadcastReceiver.OnReceive()] Device waking up.");
            }
            else if (action == Intent.ActionScreenOff)
            {
                Logger.Info("[SystemBroadcastReceiver.OnReceive()] Device going to sleep.");
            }
            else if (action == Intent.ActionBatteryLow)
            {
                Logger.Info("[SystemBroadcastReceiver.OnReceive()] Device battery is low.");
            }
            else if (action == Android.OS.PowerManager.ActionDeviceIdleModeChanged)
            {
                Logger.Info("[SystemBroadcastReceiver.OnReceive()] Device idle mode changed");
                // IsDeviceIdleMode exists from API 23 on, so older versions only log the change.
                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    // Test for idle state
                    PowerManager powerManager = (PowerManager)context.ApplicationContext.GetSystemService(Context.PowerService);
                    // The broadcast fires both on entering and on leaving idle; only entering
                    // schedules a sync.
                    if (powerManager.IsDeviceIdleMode)
                    {
                        Logger.Info("[SystemBroadcastReceiver.OnReceive()] Device is actually idle. Setting up a sync.");
                        IMaintenanceService maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
                        maintenanceService.ScheduleSync();
                    }
                }
            }
            else if (action == Android.OS.PowerManager.ActionPowerSaveModeChanged)
            {
                Logger.Info($"[SystemBroadcastReceiver.OnReceive()] Device power save mode changed");
            }
            else if (action == Intent.ActionTimeChanged)
            {
                Logger.Warn("[SystemBroadcastReceiver.OnReceive()] Device time changed.");
                // A null Application.Current is taken to mean the app is not running, so the
                // locator is not used and a fresh AndroidSystemTimeService does the reset.
                var isAppRunning = Xamarin.Forms.Application.Current != null;
                ISystemTimeService systemTimeService = isAppRunning
                    ? ServiceLocator.Current.Resolve<ISystemTimeService>()
                    : new AndroidSystemTimeService();
                // AUTO_TIME is 1 when automatic network time is on; a missing setting reads 0 and
                // counts as manual time.
                var autoTime = Android.Provider.Settings.Global.GetInt(context.ContentResolver, Android.Provider.Settings.Global.AutoTime, 0) == 1;
                if (autoTime)
                {
                    Logger.Info($"[SystemBroadcastReceiver.OnReceive()] System time changed; Auto date/time is on. Resetting...");
                    // With automatic time, Reset always receives false.
                    systemTimeService.Reset(false);
                }
                else
                {
                    var status = systemTimeService.Status;
                    Logger.Info($"[SystemBroadcastReceiver.OnReceive()] System time changed; SystemTimeStatus is {status}. Resetting...");
                    // With manual time, Reset receives true only when the current Status is
                    // Changed; any other status passes false.
                    systemTimeService.Reset(status == SystemTimeStatus.Changed);
                }

                // The refresh runs after the reset and only when the app is running, because the
                // time service is resolved from the locator.
                if (isAppRunning)
                {
                    Logger.Info("[SystemBroadcastReceiver.OnReceive()] Refreshing time service due to device time change...");
                    var timeService = ServiceLocator.Current.Resolve<ITimeService>();
                    timeService?.Refresh();
                }
            }
            else if (action == Intent.ActionTimezoneChanged)
            {
                // DispatchTimeZoneChanged is called only when Application.Current is this
                // project's App; otherwise the cast yields null and nothing happens.
                Logger.Warn("[SystemBroadcastReceiver.OnReceive()] Device time zone changed.");
                (Xamarin.Forms.Application.Current as App)?.DispatchTimeZoneChanged();
            }
        }
    }
}
