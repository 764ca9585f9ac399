/*
 * Runs when Android reports that boot has completed, and builds the app's whole service graph by
 * hand with new instances instead of resolving them from a service locator. It then resets the
 * system time tracker and schedules notifications and a sync. Objects are built in dependency
 * order: file system, cache, settings and device info feed the API data service. That service,
 * with the database, time service and others, feeds each domain service, and all of them go into
 * MaintenanceService. The time service is stopped at the end.
 */
using Android.App;
using Android.Content;
using Android.Util;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.Controls;
using AlnoVio.Cross.Droid.Services;
using AlnoVio.Logging;
using PCLStorage;
using Xamarin.Essentials;

namespace AlnoVio.Cross.Droid
{
    /// <summary>
    /// Exported and filtered on BOOT_COMPLETED, so Android delivers the boot broadcast to this
    /// receiver even when no app screen is open.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { Intent.ActionBootCompleted })]
    public class BootBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            Log.Info("BRIREVAN", "Device booted - Scheduling full sync...");
            Logger.Info("Device booted");

            var db = new SqliteRensaZaDatabase();
            var fileSystemService = new FileSystemService(PCLStorage.FileSystem.Current);
            var apiDataCache = new ApiDataCache(fileSystemService);
            var settingsService = new SettingsService();
            var deviceInfoService = new DeviceInfoService(settingsService);
            // ApiDataService needs the file system, cache, settings, device info and database
            // built above, so those must come first.
            var apiDataService = new ApiDataService(
                new ApiClient(), deviceInfoService, fileSystemService, apiDataCache, settingsService, db);
            var systemTimeService = new AndroidSystemTimeService();
            var timeService = new TimeService(systemTimeService, settingsService);
            var customerInfoService = new CustomerInfoService(db, apiDataService, settingsService, timeService);
            var notificationService = new NotificationService();
            var localizationService = new LocalizationService(db, settingsService);
            var colorPicker = new ColorPicker();
            var dialogService = new DialogService(colorPicker);
            var checklistService = new ChecklistService(
                apiDataService, db, fileSystemService, notificationService, timeService, localizationService, settingsService, dialogService);
            var timedLogService = new TimedLogService(
                apiDataService, db, timeService, notificationService, settingsService);
            var assessmentService = new AssessmentService(
                apiDataService, db, fileSystemService, notificationService, timeService, localizationService, settingsService);
            var customerTaskResponseService = new CustomerTaskResponseService(
                apiDataService, db, timeService, notificationService, settingsService, fileSystemService);
            var messageService = new MessageService(apiDataService, db, timeService, settingsService);
            // MaintenanceService takes almost every service built above, so it is created last
            // among them.
            var service = new MaintenanceService(
                apiDataCache, apiDataService, checklistService, db, notificationService,
                customerInfoService, localizationService, deviceInfoService, 
                fileSystemService, timedLogService, timeService, settingsService,
                assessmentService, customerTaskResponseService, messageService, dialogService);
            var backgroundService = new BackgroundService();
            var pushRegistrationService = new PushNotificationRegistrationService();
            var pushMessageService = new PushNotificationMessageService();

            // Both values come from the "TimeAlias" preference store with -1 as the default, so a
            // key that was never written reads as -1.
            var lastBootTime = Preferences.Get("TimeSinceBoot", -1L, "TimeAlias");
            var lastEpochTime = Preferences.Get("TimeSinceEpoch", -1L, "TimeAlias");

            // timeChanged is false only when both stored values are positive; e.g. lastBootTime =
            // -1 (never stored) or 0 makes it true, and Reset is told the time changed.
            var timeChanged = !(lastBootTime > 0 && lastEpochTime > 0);
            Logger.Info($"[SystemTimeService] System booted; {(timeChanged ? "Time changed" : "Time did not change")} prior to boot. Resetting...");
            systemTimeService.Reset(timeChanged);

            service?.ScheduleNotificationsFromBackground(notificationService, false);
            service?.ScheduleSync();

            // Stop is called only after both scheduling calls have run with this time service.
            timeService.Stop();
        }
    }
}
