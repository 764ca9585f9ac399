/*
 * Handles scheduled alarm broadcasts. The extras on each intent decide what happens: background
 * work runs under a wake lock (account migration or token reset, log push, full sync), a
 * high-priority notification with action buttons is posted, or an activity is launched directly.
 * OnReceive first takes services from ServiceLocator; Initialize builds a whole dependency graph
 * by hand when no Xamarin.Forms application exists. GetActivityType then picks the branch.
 * ShowNotification chooses a channel from settings and extras, wires pending intents back to
 * NotificationBroadcastReceiver and NotificationAlarmActivity, and posts under the intent's tag
 * and group id. The WakeLock field is shared state; every path that acquires it releases it in a
 * finally block, and nothing is started while AlarmActivityBase.CurrentAlarm is set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using AndroidX.Concurrent.Futures;
using AndroidX.Core.App;
using Autofac;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.Droid.BackgroundTasks;
using AlnoVio.Cross.Droid.Helpers;
using AlnoVio.Cross.Droid.Services;
using AlnoVio.Cross.Droid.Controls;
using AlnoVio.Cross.Services;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Essentials;
using Java.Util;
using Task = System.Threading.Tasks.Task;

namespace AlnoVio.Cross.Droid.Alarm
{
    /// <summary>
    /// Exported = false keeps broadcasts from other apps out; the filter action is the broadcast
    /// this receiver answers.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new[] { "com.rensaza.alnovio.AlarmBroadcastReceiver" })]
    public class AlarmBroadcastReceiver : BroadcastReceiver
    {
        // Added to the activity intent before it is started from the application context. NewTask
        // is needed to start an activity from a non-activity context, and ClearTop with SingleTop
        // reuse a running instance instead of stacking a new one.
        private readonly ActivityFlags flags =  ActivityFlags.ClearTop | ActivityFlags.NewTask |
            ActivityFlags.SingleTop |
            ActivityFlags.NoUserAction |
            ActivityFlags.FromBackground;

        private static readonly int NOTIFICATION_ID = 1000;
        private static readonly string MESSAGE_TITLE = "RensaZa";
        private static readonly string DEFAULT_MESSAGE = "Alert Notification";
        // Key passed to SetGroup, so alarm notifications are bundled together in the notification
        // shade.
        private static readonly string NOTIFICATION_GROUP = "CMNotificationGroup";
        private static readonly string DEFAULT_MESSAGE_TITLE = "Message Title";
        private static readonly string DEFAULT_MESSAGE_BODY = "Message Notiication";
        // Milliseconds handed to SetTimeoutAfter; the system cancels the notification if it is
        // still showing when this time runs out.
        private static readonly int DEFAULT_NOTIFICATION_CANCEL = 14400000; // 4 Hours

        // Static, so the count persists across receiver instances within one process; it goes up
        // by one after each successful Notify.
        private static int NotificationID = 1;

        // Filled on every broadcast, either from ServiceLocator or, when the app is not running,
        // by the hand-built graph in Initialize.
        private ISyncService syncService;
        private ISettingsService settingsService;
        private IAuthenticationService authService;
        private IPushNotificationRegistrationService pnRegistration;
        private INotificationService notificationService;
        private IApiDataService dataService;
        private IMaintenanceService maintenanceService;
        private ITimeService timeService;
        private ICustomerTaskResponseService customerTaskResponseService;
        private IMessageService customerMessageService;
        private IBackgroundService backgroundService;
        private IChecklistService checklistService;
        private IDeviceInfoService deviceInfoService;

        // Set by AcquireWakeLock and cleared by ReleaseWakeLock; null whenever no lock is held.
        private PowerManager.WakeLock WakeLock;

        // FireBase connector
        FireEvents.Droid.EventTrackerDroid et = new FireEvents.Droid.EventTrackerDroid();
        // async void: Android treats the broadcast as finished once OnReceive returns, which
        // happens at the first await. Work after that point continues only while the process stays
        // alive, which is why the long branches hold a wake lock.
        public override async void OnReceive(Context context, Intent intent)
        {
            // Used only for log text; an intent without a list name is labelled with its MIME type
            // instead.
            string listName = intent.GetStringExtra("list_name");
            string listNameString = !string.IsNullOrEmpty(listName) ? listName : "Non-List Schedulable of -> [" + intent.Type + "]";
            
            Logger.Info(string.Format(AppResources.NotificationReceived, " " + listNameString));

            // On save battery mode, not enough time to spin up services.
            if (IsOnBattery())
            {
                // Both branches only log; the battery state actually changes behaviour only in
                // RunLogSyncProcess.
                Logger.Info("[AlarmBroadcastReceiver] OnReceive() Warming up services...");
            }
            else
            {
                Logger.Info("[AlarmBroadcastReceiver] OnReceive() Resolving services...");
            }

            // Resolve services from app container if app is running in the foreground
            syncService = ServiceLocator.Current.Resolve<ISyncService>() ?? new SyncService();
            // Falls back to a new SettingsService when the locator has no settings, so later calls
            // on settingsService have an object to use.
            settingsService = ServiceLocator.Current.Settings ?? new SettingsService();            

            // May stay null when the app is not running; DisplayMemoryInfo uses ?. on it for that
            // reason.
            deviceInfoService = ServiceLocator.Current.Resolve<IDeviceInfoService>();

            // BRIREVAN-1546: Troubleshooting sporadic alert crashes
            DisplayMemoryInfo();
            
            if (syncService != null)
            {
                Logger.Info("[AlarmBroadcastReceiver] SyncService Loaded Successfully OnReceive()");
            }
            else
            {
                Logger.Info("[AlarmBroadcastReceiver] SyncService Failed to Resolve OnReceive()");
            }

            // Second memory snapshot taken after the sync service is resolved, so the two log
            // lines can be compared.
            DisplayMemoryInfo();

            

            // Do not spawn any more alarms if an alarm is currently running
            if (AlarmActivityBase.CurrentAlarm == null)
            {
                // A null type means the intent carried none of the recognised extras, and the
                // broadcast is dropped without further work.
                Type activityType = GetActivityType(intent);
                if (activityType == null) return;

                // Built on the application context because the receiver's own context cannot host
                // an activity task.
                Intent activityIntent = new Intent(Android.App.Application.Context, activityType);

                // updated the bundle for the activity intent
                activityIntent.PutExtras(intent);

                // added to generate a unique group id for each notification
                var notificationGroupId = (int)(DateTime.Now.Ticks / 1000 % int.MaxValue);
                // Ticks count 100 ns units, so dividing by 1000 gives 100 µs steps, and the modulo
                // keeps the value inside int range. Example: 5,000,000,000 ticks → 5,000,000,
                // which is unchanged by the modulo. ShowNotification reuses this value as the
                // notification id and as the base for its pending-intent request codes.
                activityIntent.PutExtra("notification_group_id", notificationGroupId);

                // ActionView with the launcher category, combined with the flags, makes the
                // started activity behave like a launcher entry that reuses the existing task.
                activityIntent.SetAction(Intent.ActionView);
                activityIntent.AddCategory(Intent.CategoryLauncher);
                activityIntent.AddFlags(flags);

                // The app counts as running only when Xamarin.Forms has created its Application
                // object in this process.
                bool isAppRunning = true;
                if (Xamarin.Forms.Application.Current != null)
                {
                    isAppRunning = true;
                }
                else
                {
                    isAppRunning = false;
                }

                // Initialize contains no await, so despite being async void it runs to completion
                // here. Every service field is set before the branches below use them.
                Initialize(isAppRunning);

                // Background-only. In the foreground an AuthenticationActivity intent falls
                // through every branch and reaches StartActivity at the end.
                if (IsApplicationInTheBackground() == true && activityType == typeof(AuthenticationActivity))
                {
                    try
                    {
                        Logger.Info("[AlarmBroadcastReceiver] Attempting new authentication process in the background.");

                        // Keeps the device awake across the awaited migration and token reset,
                        // which run after OnReceive has already returned.
                        AcquireWakeLock(context);

                        string newInviteCode = intent.GetStringExtra("background_invite_code");
                        string newAccountName = intent.GetStringExtra("background_account_name");

                        string newAuthToken = intent.GetStringExtra("background_auth_token");
                        string newRefreshToken = intent.GetStringExtra("background_refresh_token");

                        // Migration needs both the invite code and the account name; if either is
                        // missing it is skipped and only the token step below can run.
                        if(!string.IsNullOrEmpty(newInviteCode) && !string.IsNullOrEmpty(newAccountName))
                        {
                            await authService.MigrateAccount(newInviteCode, newAccountName, false);
                        }

                        // The token reset needs both tokens. If an account name came with them, it
                        // is stored first, so the setting is already updated when ResetToken runs.
                        if (!string.IsNullOrEmpty(newAuthToken) && !string.IsNullOrEmpty(newRefreshToken))
                        {
                            if (!string.IsNullOrEmpty(newAccountName))
                            {
                                settingsService.AddOrUpdate("AccountName", newAccountName, string.Empty);
                            }

                            await authService.ResetToken(newAuthToken, newRefreshToken, false);
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(string.Format("[AlarmBroadcastReceiver] Background authentication encountered an error: {0}", ex));
                    }
                    finally
                    {
                        // Runs even if migration or the token reset throws, so the screen-waking
                        // lock is never left held.
                        ReleaseWakeLock();
                    }

                    // Returning here means no activity is launched for a background authentication
                    // broadcast.
                    return;
                }
                else if (activityType == typeof(NotificationActivity))
                {
                    string messageBody = DEFAULT_MESSAGE;
                    string messageTitle = MESSAGE_TITLE;

                    messageTitle = intent.GetStringExtra("notification_title");
                    messageBody = intent.GetStringExtra("notification_body");

                    Logger.Info("[AlarmBroadcastReceiver] Attempting headless NotificationActivity for " + messageTitle + ", body: " + messageBody);
                    ShowNotification(settingsService, context, activityIntent, messageTitle, messageBody, AppResources.AlertView, false);

                    // ShowNotification has already released the lock in its finally block, so this
                    // call finds WakeLock null and does nothing.
                    ReleaseWakeLock();

                    return;
                }
                else if (activityType == typeof(MessageActivity))
                {   
                    string messageBody = DEFAULT_MESSAGE_BODY;
                    string messageTitle = DEFAULT_MESSAGE_TITLE;

                    messageTitle = intent.GetStringExtra("notification_title");
                    messageBody = intent.GetStringExtra("notification_body");

                    // The key must be spelled exactly as ShowNotification reads it, or the message
                    // id arrives there as 0 and the notification is classed as a sensor alert.
                    int messageId = intent.GetIntExtra("message_exteranl_id", 0);
                    activityIntent.PutExtra("notification_title", messageTitle);
                    activityIntent.PutExtra("notification_body", messageBody);
                    activityIntent.PutExtra("message_exteranl_id", messageId);

                    Logger.Info("[AlarmBroadcastReceiver] Attempting headless MessageActivity for " + messageTitle + ", body: " + messageBody);
                    ShowNotification(settingsService, context, activityIntent, messageTitle, messageBody, AppResources.AlertView, true, true);

                    // Only the incoming intent is disposed; activityIntent keeps its own copies of
                    // the extras, which were copied in with PutExtras above.
                    intent.Dispose();

                    return;
                }
                else if (activityType == typeof(SyncLogActivity))
                {
                    try
                    {
                        Logger.Info("[AlarmBroadcastReceiver] Attempting headless log sync process in the background.");

                        AcquireWakeLock(context);

                        // The return inside try still runs the finally block, so the wake lock is
                        // released whatever RunLogSyncProcess does.
                        await RunLogSyncProcess();

                        return;
                    }
                    catch (Exception e)
                    {
                        Logger.Info(string.Format("[AlarmBroadcastReceiver] RunLogSyncProcess Encountered an error: {0}", e));
                        return;
                    }
                    finally
                    {
                        ReleaseWakeLock();
                    }
                }
                else if (IsApplicationInTheBackground() == true && activityType == typeof(SyncActivity))
                {
                    try
                    {
                        Logger.Info("[AlarmBroadcastReceiver] Attempting headless sync process in the background.");

                        AcquireWakeLock(context);

                        await RunSyncProcess(syncService);

                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.Info(string.Format("[AlarmBroadcastReceiver] RunSyncProcess Encountered an error: {0}", ex));
                        return;
                    }
                    finally
                    {
                        ReleaseWakeLock();
                    }
                }
                else if ((int)Build.VERSION.SdkInt >= 29)
                {
                    // Handoff will occur and display activity, depending on app's state
                    string checklistName = "";
                    string messageBody = DEFAULT_MESSAGE;

                    if (activityType == typeof(ListAlarmActivity))
                    {
                        // The list name fills the placeholder in the localized due message, and
                        // the same title and body are copied onto activityIntent for the activity
                        // opened from the notification.
                        checklistName = intent.GetStringExtra("list_name");
                        messageBody = string.Format(AppResources.ChecklistDueAlertMessage, checklistName);
                        activityIntent.PutExtra("notification_title", AppResources.ChecklistAlarmTitle);
                        activityIntent.PutExtra("notification_body", messageBody);
                        Logger.Info("[AlarmBroadcastReceiver] Attempting headless ListAlarmActivity for " + checklistName + ", message: " + messageBody);
                        ShowNotification(settingsService, context, activityIntent, AppResources.ChecklistAlarmTitle, messageBody, AppResources.AlertStart, true);
                        return;
                    }
                    else if (activityType == typeof(TimedLogAlarmActivity))
                    {
                        // Timed-log alarms format two values, the log name and its product type,
                        // into their message.
                        checklistName = intent.GetStringExtra("timed_log_name");
                        string timedLogProductType = intent.GetStringExtra("timed_log_product_type");
                        messageBody = string.Format(AppResources.TimedLogDueAlertMessage, checklistName, timedLogProductType);
                        activityIntent.PutExtra("notification_title", AppResources.TimedLogAlarmTitle);
                        activityIntent.PutExtra("notification_body", messageBody);
                        Logger.Info("[AlarmBroadcastReceiver] Attempting headless TimedLogAlarmActivity for " + checklistName + ", message: " + messageBody);
                        ShowNotification(settingsService, context, activityIntent, AppResources.TimedLogAlarmTitle, messageBody, AppResources.AlertStart, true);
                        return;
                    }
                    else if (IsApplicationInTheBackground() == true)
                    {
                        // Handoff will occur and display activity, depending on app's state
                        Logger.Info("[AlarmBroadcastReceiver] Attempting notification");
                        ShowNotification(settingsService, context, activityIntent, MESSAGE_TITLE, messageBody, AppResources.AlertStart);
                        return;
                    }
                }

                // No work is needed in the background, app was started from another activity - such as email invite - so open the requested activity
                
                if (!isAppRunning)
                {
                    Logger.Info("[AlarmBroadcastReceiver] App is NOT running - set timer on dashboard page for loading delay...");
                    // Stored before StartActivity, so the flag is already in settings when the
                    // launched activity starts.
                    settingsService.AllowDashboardLoadingTimer = true;
                }

                // Reached in the foreground, on API levels below 29, and by any type that none of
                // the branches above consumed.
                Android.App.Application.Context.StartActivity(activityIntent);
            }
            else
            {
                // A running alarm blocks new ones entirely; this broadcast is logged with the
                // running alarm's list name and then dropped.
                Logger.Info(string.Format(AppResources.NotificationRunning, AlarmActivityBase.CurrentAlarm.Intent.GetStringExtra("list_name")));
            }
        }

        
        // Fills every service field. With the app running, each one comes straight from
        // ServiceLocator and may be null. Otherwise each field prefers the locator's instance and
        // falls back to a new object. Construction follows dependency order: time, sync and
        // settings first, then data, domain services, maintenance, and finally authentication.
        private async void Initialize(bool isAppRunning)
        {
            Logger.Current.Info("[AlarmBroadcastReceiver] Application is in the background.");

            var context = Android.App.Application.Context;
            // Reads the installed package's version for the log line, so each alarm log records
            // which build handled it.
            PackageInfo packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            Logger.Current.Info($"[AlarmBroadcastReceiver] Alarm - Starting App Version Check {packageInfo.VersionName} ({packageInfo.VersionCode})");

            // Resolved on both paths; RunSyncProcess resolves it again before use.
            backgroundService = ServiceLocator.Current.Resolve<IBackgroundService>();

            if (isAppRunning)
            {
                Logger.Info("[AlarmBroadcastReceiver] App is running - resolving dependencies from app's dependency container...");
               
                syncService = ServiceLocator.Current.Resolve<ISyncService>();
                settingsService = ServiceLocator.Current.Settings;
                authService = ServiceLocator.Current.Resolve<IAuthenticationService>();
                pnRegistration = ServiceLocator.Current.Resolve<IPushNotificationRegistrationService>();
                maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
                // The only service on this path with a fallback, so a notification service is
                // always present when the app is running.
                notificationService = ServiceLocator.Current.Resolve<INotificationService>() ?? new NotificationService();
                dataService = ServiceLocator.Current.Resolve<IApiDataService>();
                timeService = ServiceLocator.Current.Resolve<ITimeService>();
                customerTaskResponseService = ServiceLocator.Current.Resolve<ICustomerTaskResponseService>();
                customerMessageService = ServiceLocator.Current.Resolve<IMessageService>();
                checklistService = ServiceLocator.Current.Resolve<IChecklistService>();
                // Returning here skips the memory snapshot at the end of the method; only the
                // not-running path logs it.
                return;
            }
            else
            {
                Logger.Current.Info("[AlarmBroadcastReceiver] App is NOT running - instantiating new dependencies...");

                // Precede device services
                var systemTimeService = new AndroidSystemTimeService();
                // Built before settingsService is reassigned below, so the time service receives
                // the settings object that OnReceive resolved.
                timeService = ServiceLocator.Current.Resolve<ITimeService>() ?? new TimeService(systemTimeService, settingsService);
                syncService = ServiceLocator.Current.Resolve<ISyncService>() ?? new SyncService();
                settingsService = ServiceLocator.Current.Settings ?? new SettingsService();

                // This local shadows the deviceInfoService field. The field keeps whatever
                // OnReceive resolved, and that field is what DisplayMemoryInfo reads.
                var deviceInfoService = new DeviceInfoService(settingsService); 
                // A single database context is shared by every service built below, so they all
                // read and write through the same connection object.
                var dbCtx = new SqliteRensaZaDatabase();
                var fileSystemService = new FileSystemService(PCLStorage.FileSystem.Current);
                var apiDataCache = new ApiDataCache(fileSystemService);
                // Only when the locator has no data service does this build the API client stack,
                // with the file system and cache it needs.
                dataService = ServiceLocator.Current.Resolve<IApiDataService>() ?? new ApiDataService(new ApiClient(),
                    deviceInfoService, fileSystemService, apiDataCache, settingsService, dbCtx);

                var customerInfoService = new CustomerInfoService(dbCtx, dataService, settingsService, timeService);
                var localizationService = new LocalizationService(dbCtx, settingsService);
                notificationService = ServiceLocator.Current.Resolve<INotificationService>() ?? new NotificationService();

                ColorPicker colorPicker = new ColorPicker();
                var dialogService = new DialogService(colorPicker);

                checklistService = ServiceLocator.Current.Resolve<IChecklistService>()
                    ?? new ChecklistService(dataService, dbCtx, fileSystemService, notificationService,
                        timeService, localizationService, settingsService, dialogService);
                // Built only to be handed to MaintenanceService, which takes both of these among
                // its many dependencies.
                var timedLogService = new TimedLogService(dataService, dbCtx, timeService, notificationService, settingsService);
                var assessmentService = new AssessmentService(dataService, dbCtx, fileSystemService, notificationService, timeService, localizationService, settingsService); // Brirevan-589
                pnRegistration = ServiceLocator.Current.Resolve<IPushNotificationRegistrationService>() ?? new PushNotificationRegistrationService();
                customerTaskResponseService = ServiceLocator.Current.Resolve<ICustomerTaskResponseService>() ?? new CustomerTaskResponseService(dataService, dbCtx, timeService, notificationService, settingsService, fileSystemService);
                customerMessageService = ServiceLocator.Current.Resolve<IMessageService>() ?? new MessageService(dataService, dbCtx, timeService, settingsService);

                // Takes many of the objects built above, so it must come after all of them in this
                // sequence.
                maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>()
                    ?? new MaintenanceService(apiDataCache, dataService, checklistService, dbCtx, notificationService,
                        customerInfoService, localizationService, deviceInfoService, fileSystemService, timedLogService, timeService, settingsService, assessmentService, customerTaskResponseService, customerMessageService, dialogService);

                var bluetoothService = new BluetoothService(settingsService, Logger.Current);
                // Takes syncService, pnRegistration and maintenanceService, so those fields must
                // be assigned earlier in this branch.
                authService = ServiceLocator.Current.Resolve<IAuthenticationService>() ?? new AuthenticationService(settingsService, dataService, maintenanceService, customerInfoService, deviceInfoService, bluetoothService, dialogService, pnRegistration, notificationService, syncService);

                Logger.Info("[AlarmBroadcastReceiver] ...New Dependencies Built");
            }

            DisplayMemoryInfo();
        }

        // Wakes the device, raises the notification volume, chooses a channel, and posts a
        // maximum-priority alarm notification. The settingsService parameter is replaced inside
        // the method. newIntent adds snooze/start/dismiss actions and routes taps to
        // NotificationAlarmActivity; isMessage steers the channel choice. Every exception is
        // logged and swallowed, and the wake lock is released in finally.
        private void ShowNotification(
            ISettingsService settingsService,
            Context context,
            Intent intent,
            string title,
            string message,
            string submitButtonText,
            bool newIntent = false,
            bool isMessage = false)
        {
            try
            {
                Logger.Info("[AlarmBroadcastReceiver] Attempting to wake up the device and display a notification.");
                AcquireWakeLock(context);
                // The system notification manager is used both to check Do Not Disturb access and
                // to post the notification.
                var notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);

                // The argument is discarded: the locator's settings are used when present,
                // otherwise a new SettingsService.
                settingsService = ServiceLocator.Current.Settings ?? new SettingsService();

                // Bypass Do Not Disturb if permission allows for alarms.
                if ((int)Build.VERSION.SdkInt > 26)
                {
                    // With notification-policy access, setting the interruption filter to All
                    // turns Do Not Disturb off so the alarm can sound; without access the code
                    // only logs.
                    if (notificationManager.IsNotificationPolicyAccessGranted)
                    {
                        notificationManager.SetInterruptionFilter(InterruptionFilter.All);
                    }
                    else if (notificationManager.AreNotificationsEnabled() is false)
                    {
                        Logger.Info("'Do Not Disturb' mode is active - user will not receive alarms while this is active.");
                    }
                }

                // Raised before posting so the notification's sound plays at full
                // notification-stream volume.
                IncreaseVolume(context);

                Logger.Info("[AlarmBroadcastReceiver] Finished volume increase.");

                string defaultAlarmChannelId = "application_notification";
                // Both default to true only when settingsService is null.
                bool loudAlarms = settingsService?.GetBool("UseLoudAlarms") ?? true;
                bool useDefaultAlarms = settingsService?.GetBool("UseDefaultAlarms") ?? true;
                string alarmChannelSuffix = settingsService?.GetString("NotificationChannelSuffix");
                Logger.Info($"[AlarmBroadcastReceiver] loudAlarms: [{loudAlarms}] useDefaultAlarms: [{useDefaultAlarms}] isMessage: [{isMessage}]");

                // Missing extras read as 0, which the checks below treat as "not this kind".
                int messageExteranlId = intent.GetIntExtra("message_exteranl_id", 0);
                int listAlarmExteranlId = intent.GetIntExtra("list_id", 0);
                int timedLogAlarmExteranlId = intent.GetIntExtra("timed_log_task_id", 0);

                bool isTimedLogAlarm = timedLogAlarmExteranlId > 0;
                // && binds tighter than ||, so this reads (no message id and no list id) or
                // (message contains "alert"), and timed-log alarms are always excluded. Example:
                // list id 12 with text "Checklist due" → not a sensor alert; message id 0, list id
                // 0 → sensor alert. The match on "alert" is case-sensitive.
                bool isSensorAlert = !isTimedLogAlarm && (messageExteranlId == 0 && listAlarmExteranlId == 0 || message.Contains("alert"));
                bool isListAlarm = listAlarmExteranlId > 0;

                Logger.Info($"[AlarmBroadcastReceiver] loudAlarms: [{loudAlarms}] useDefaultAlarms: [{useDefaultAlarms}] isMessage: [{isMessage}] isSensorAlert: [{isSensorAlert}] isListAlarm: [{isListAlarm}] isTimedLog: [{isTimedLogAlarm}]");

                // The checks run in order and each later match overwrites the id. Example: a
                // non-message with both settings true ends on the default channel, and a sensor
                // alert always ends on the sensor channel because that check comes after.
                if (isMessage is false)
                {
                    // https://stackoverflow.com/questions/13123492/notification-and-notificationbuilder-setsound-getting-default-alarm-sound-i
                    // https://developer.android.com/training/notify-user/channels
                    // https://developer.android.com/guide/topics/ui/notifiers/notifications
                    if (loudAlarms)
                    {
                        defaultAlarmChannelId =  "application_notification_loud";
                    }

                    // fall through if loudAlarms fails to cause an override to occur
                    if (useDefaultAlarms)
                    {
                        defaultAlarmChannelId = "application_default_notification";
                    }
                }

                // A message that is not a sensor alert gets the quieter message channel; a sensor
                // message is moved on by the next check.
                if (isMessage && !isSensorAlert)
                {
                    defaultAlarmChannelId = "application_peaceful_banjo";
                }

                if (isSensorAlert)
                {
                    defaultAlarmChannelId = "application_sensor_default";
                }

                // Timed-log alarms rerun the loud/default choice last, so they use the alarm
                // channels even when isMessage is true.
                if (isTimedLogAlarm)
                {
                    if (loudAlarms)
                    {
                        defaultAlarmChannelId = "application_notification_loud";
                    }

                    // fall through if loudAlarms fails to cause an override to occur
                    if (useDefaultAlarms)
                    {
                        defaultAlarmChannelId = "application_default_notification";
                    }
                }

                // Example: suffix "v2" turns application_sensor_default into
                // application_sensor_default_v2. On Android 8 and later the final id must match an
                // existing notification channel, or the notification is not shown.
                defaultAlarmChannelId = !string.IsNullOrEmpty(alarmChannelSuffix) ? defaultAlarmChannelId + "_" + alarmChannelSuffix : defaultAlarmChannelId;

                Logger.Info($"Using loud alarms: {loudAlarms}, alarmchannelId: {defaultAlarmChannelId}");

                // Android 12 and later require every PendingIntent to declare its mutability, so
                // Immutable is used for every intent built here.
                const PendingIntentFlags notificationFlags = Android.App.PendingIntentFlags.Immutable;

                PendingIntent contentIntent;
                // Feeds SetAutoCancel: only the newIntent path turns it off, so the notification
                // stays after a tap.
                bool pushUserToTarget = true;
                // Chooses the notification flags below; only the plain path sets it false, so that
                // notification can be cleared.
                bool? retainActivityInStack = true;
                // The id assigned in OnReceive, or 0 if absent; it becomes the notification id and
                // the base for the request codes.
                int groupId = intent.GetIntExtra("notification_group_id", 0);
                string notificationTag = intent.GetStringExtra("notification_tag");

                // During a credential swap or token refresh, the tap target is a bare intent
                // carrying only the extras, with request code 0.
                if (settingsService.PerformCredentialSwapAction || settingsService.PerformCredentialTokenRefreshAction)
                {
                    Intent notificationIntent = new Intent();
                    notificationIntent.PutExtras(intent);

                    contentIntent = PendingIntent.GetActivity(context, 0, notificationIntent, notificationFlags);
                }
                else if (newIntent == true)
                {
                    // Request code groupId keeps each alarm's PendingIntent distinct.
                    // PendingIntent matching ignores extras, so a shared code would let a newer
                    // alarm reuse an older one's intent.
                    pushUserToTarget = false;

                    Intent notificationIntent = new Intent(context, typeof(NotificationAlarmActivity));
                    notificationIntent.PutExtras(intent);

                    contentIntent = PendingIntent.GetActivity(context, groupId, notificationIntent, notificationFlags);
                }
                else
                {
                    // Tapping launches the prepared activity intent directly, and the notification
                    // remains clearable.
                    retainActivityInStack = false;

                    contentIntent = PendingIntent.GetActivity(context, 0, intent, notificationFlags);
                }

                Logger.Info("Building Notification.");
                var bigText = new NotificationCompat.BigTextStyle();
                // BigTextStyle lets long messages expand instead of being cut to one line.
                bigText.BigText(message);
                Logger.Info("Before notification... showing alarm channel id " + defaultAlarmChannelId);

                // Assessments will timeout to prevent orphaned messages in the status bar
                int notificationTimeout = DEFAULT_NOTIFICATION_CANCEL;

                // Maximum priority, the alarm category and public visibility make the notification
                // show on the lock screen and as a heads-up where the system allows it.
                var notificationBuilder = new NotificationCompat.Builder(context, defaultAlarmChannelId)
                    .SetSmallIcon(Resource.Drawable.logoTransparentsquare)
                    .SetLargeIcon(Android.Graphics.BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.logoTransparentsquare))
                    .SetStyle(bigText)
                    .SetContentTitle(title)
                    .SetContentText(message)
                    .SetPriority(NotificationCompat.PriorityMax)
                    .SetCategory(NotificationCompat.CategoryAlarm)
                    .SetDefaults(NotificationCompat.DefaultAll)
                    .SetGroup(NOTIFICATION_GROUP)
                    .SetAutoCancel(pushUserToTarget)
                    .SetVisibility(NotificationCompat.VisibilityPublic)
                    .SetContentIntent(contentIntent)
                    .SetTimeoutAfter(notificationTimeout);

                // Sensor alerts get only Dismiss. The same broadcast is used as the delete intent,
                // so swiping the notification away behaves like pressing Dismiss.
                if (isSensorAlert && !isTimedLogAlarm)
                {
                    var dismissIntent = new Intent(context, typeof(NotificationBroadcastReceiver));
                    dismissIntent.PutExtras(intent);
                    dismissIntent.PutExtra("notification_delete", 1);
                    dismissIntent.PutExtra("notification_cancel", 1);

                    // Offsets from groupId keep the action broadcasts distinct from each other and
                    // from the content intent. Example: groupId 5,000,000 gives snooze 5,000,001,
                    // start 5,000,002 and dismiss 5,000,003.
                    var dismissPendingIntent = PendingIntent.GetBroadcast(context, groupId + 3, dismissIntent, notificationFlags);
                    notificationBuilder.SetDeleteIntent(dismissPendingIntent);
                    notificationBuilder.AddAction(Resource.Mipmap.checkGreen, AppResources.AlertDismiss, dismissPendingIntent);
                }
                else if (newIntent || isListAlarm || isTimedLogAlarm)
                {
                    // Logged at warning level so this action-button path stands out in the logs.
                    Logger.Warn("Is NewIntent!");

                    var snoozeIntent = new Intent(context, typeof(NotificationBroadcastReceiver));
                    snoozeIntent.PutExtras(intent);
                    // NotificationBroadcastReceiver tells snooze and dismiss apart by which of
                    // these marker extras is present.
                    snoozeIntent.PutExtra("notification_snooze", 1);

                    PendingIntent stoPendingIntent = PendingIntent.GetBroadcast(context, groupId + 1, snoozeIntent, notificationFlags);
                    notificationBuilder.AddAction(Resource.Mipmap.checkGreen, AppResources.AlertSnooze, stoPendingIntent);

                    var notificationIntent = new Intent(context, typeof(NotificationAlarmActivity));
                    notificationIntent.PutExtras(intent);
                    // The start action opens NotificationAlarmActivity with a start marker, unlike
                    // a plain tap on the notification body.
                    notificationIntent.PutExtra("notification_start", 1);

                    var startPendingIntent = PendingIntent.GetActivity(context, groupId + 2, notificationIntent, notificationFlags);
                    notificationBuilder.AddAction(Resource.Mipmap.checkGreen, submitButtonText, startPendingIntent);

                    var dismissIntent = new Intent(context, typeof(NotificationBroadcastReceiver));
                    dismissIntent.PutExtras(intent);
                    dismissIntent.PutExtra("notification_delete", 1);
                    dismissIntent.PutExtra("notification_cancel", 1);

                    var dismissPendingIntent = PendingIntent.GetBroadcast(context, groupId + 3, dismissIntent, notificationFlags);
                    notificationBuilder.SetDeleteIntent(dismissPendingIntent);
                    notificationBuilder.AddAction(Resource.Mipmap.checkGreen, AppResources.AlertDismiss, dismissPendingIntent);
                    notificationBuilder.SetTimeoutAfter(DEFAULT_NOTIFICATION_CANCEL);
                }

                // Insistent repeats the sound until the notification is handled; NoClear, added
                // when retainActivityInStack is true, stops it from being swiped away.
                Notification notification = notificationBuilder.Build();

                // issue with notification starting alarmctivity, should be user dismissable.
                if (retainActivityInStack == true)
                {
                    // https://stackoverflow.com/questions/7938263/notification-quick-launch-doesnt-start-activity
                    notification.Flags = NotificationFlags.NoClear | NotificationFlags.Insistent;
                }
                else
                {
                    notification.Flags = NotificationFlags.Insistent;
                }

                Logger.Info($"********************** Creating notification with tag: {notificationTag}, id: {groupId}, message: {message}, title: {title}");

                // The tag and id together identify the notification; posting again with the same
                // pair replaces the existing one instead of adding a second.
                notificationManager.Notify(notificationTag, groupId, notification);

                NotificationID++;

                return;
            }
            catch (Java.Lang.SecurityException securityEx)
            {
                // Each catch logs and returns without rethrowing; the finally block still releases
                // the wake lock.
                Logger.Error("Notification Policy Access Denied - Alarms cannot sound.");
                Logger.Debug("MediaPlayer Failure: " + securityEx);
                return;
            }
            catch (RemoteException remoteEx)
            {
                Logger.Error("Do Not Disturb Active! - Alert cannot sound.");
                Logger.Debug("MediaPlayer Failure: " + remoteEx);
                return;
            }
            catch (System.Exception e)
            {
                Logger.Error(e.Message);
                Logger.Error(e.StackTrace);
                return;
            }
            finally
            {
                // Runs on success and on every caught failure, so a lock acquired at the start of
                // the method is never left held.
                ReleaseWakeLock();
            }
        }

        // The first matching extra wins, so order matters. Example: an intent carrying both
        // list_id and message_id is treated as a list alarm. Authentication needs both the account
        // name and the invite code.
        private Type GetActivityType(Intent intent)
        {
            Type activityType = null;

            if (intent.HasExtra("list_id"))
            {
                activityType = typeof(ListAlarmActivity);
            }
            else if (intent.HasExtra("timed_log_task_id"))
            {
                activityType = typeof(TimedLogAlarmActivity);
            }
            else if (intent.HasExtra("scheduled_log_sync_task_id"))
            {
                activityType = typeof(SyncLogActivity);
            }
            else if (intent.HasExtra("scheduled_sync_task_id"))
            {
                activityType = typeof(SyncActivity);
            }
            else if (intent.HasExtra("background_account_name") && intent.HasExtra("background_invite_code"))
            {
                activityType = typeof(AuthenticationActivity);
            }
            else if (intent.HasExtra("message_id"))
            {
                activityType = typeof(MessageActivity);
            }
            else if (intent.HasExtra("notification_id"))
            {
                // notification_id is a second key that also leads to the message branch.
                activityType = typeof(MessageActivity);
            }

            return activityType;
        }


        /// <summary>
        /// Synchronizes the drafts without the need for the UI to be active.
        /// </summary>
        private async Task<bool> RunLogSyncProcess()
        {
            // Pushes logs only while on external power. On battery the push is skipped but still
            // reported as success; an exception returns false.
            bool refreshSuccessful = false;
            try
            {
                DisplayMemoryInfo();
                if (Xamarin.Forms.Forms.IsInitialized)
                {
                    // Battery logging needs Xamarin.Forms to be initialised, so a cold start only
                    // logs a warning here.
                    timeService?.PrintBatteryLife();
                }
                else
                {
                    Logger.Warn("[AlarmBroadcastReceiver] App still starting up, unable to poll battery status...");
                }
                
                if (!IsOnBattery())
                {
                    Logger.Info("[AlarmBroadcastReceiver] LogSyncActivity job started from headless background process at " + TimeHelper.Now.ToString("t"));

                    // On save battery mode, not enough time to spin up services.
                    Logger.Info("[AlarmBroadcastReceiver] Warming up services...");
                    try
                    {
                        // A fixed five-second pause gives the hand-built services time to settle
                        // before they are used.
                        await Task.Delay(5000);
                    }
                    catch(Exception taskException)
                    {
                        Logger.Error("Task.Delay() error: " + taskException.Message);
                    }

                    // Re-resolves from the container; the instance Initialize built is kept when
                    // the container has none.
                    maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>() ?? maintenanceService;
                    var logResult = await maintenanceService?.PushLogs();
                    refreshSuccessful = logResult;

                    refreshSuccessful = true;
                }
                else
                {
                    // Skipping on battery is not an error; the job counts as done, and nothing in
                    // this method schedules a retry.
                    Logger.Warn("[AlarmBroadcastReceiver] Device is on battery - skipping log push for now...");
                    refreshSuccessful = true;
                }

                Logger.Info("[AlarmBroadcastReceiver] SyncLogActivity job finished on headless background process at " + TimeHelper.Now.ToString("t"));
            }
            catch (Exception ex)
            {
                Logger.Error("[AlarmBroadcastReceiver] BackgroundService LogSync error: " + ex.Message);
                refreshSuccessful = false;
            }

            return refreshSuccessful;
        }

        /// <summary>
        /// Synchronizes the drafts without the need for the UI to be active.
        /// </summary>
        private async Task<bool> RunSyncProcess(ISyncService syncService)
        {
            // On Android 9 the sync runs directly through ISyncService; on other versions it is
            // handed to IBackgroundService.FullSync, which is not awaited here. Exceptions are
            // logged and leave the result false.
            bool result = false;
            
            try
            {
                DisplayMemoryInfo();
                if (Xamarin.Forms.Forms.IsInitialized)
                {
                    timeService?.PrintBatteryLife();
                }
                else
                {
                    Logger.Warn("[AlarmBroadcastReceiver] App is still starting up, unable to poll battery status...");
                }

                Logger.Info("[AlarmBroadcastReceiver] SyncActivity Worker started from headless background process at " + TimeHelper.Now.ToString("t"));

                Logger.Info("[AlarmBroadcastReceiver] Warming up services...");
                try
                {
                    await Task.Delay(5000);
                }
                catch (Exception taskException)
                {
                    Logger.Error("[AlarmBroadcastReceiver] Task.Delay() error: " + taskException.Message);
                }

                Logger.Info($"[AlarmBroadcastReceiver] Android.OS.Build.VERSION: {Android.OS.Build.VERSION.SdkInt}");
                // BuildVersionCodes.P is API 28 (Android 9), the only version that takes the
                // direct path.
                if (Android.OS.Build.VERSION.SdkInt == Android.OS.BuildVersionCodes.P)
                {
                    Logger.Info("[AlarmBroadcastReceiver] Android 9 Detected... Switching to legacy SyncService...");
                    syncService = ServiceLocator.Current.Resolve<ISyncService>() ?? syncService;
                    // Resolved from the container here; the instance built earlier is kept when
                    // the container has none.
                    result = await syncService.Sync(System.Threading.CancellationToken.None, false);
                }
                else
                {
                    Logger.Info("[AlarmBroadcastReceiver] Android >9 Detected... Using WorkManager...");
                    backgroundService = ServiceLocator.Current.Resolve<IBackgroundService>();
                    // With no background service in the locator, the ?. call does nothing and the
                    // method still completes normally.
                    backgroundService?.FullSync();
                }

                result = true;

                Logger.Info("[AlarmBroadcastReceiver] SyncActivity worker built on headless background process at " + TimeHelper.Now.ToString("t"));
            }
            catch (Exception ex)
            {
                Logger.Error("[AlarmBroadcastReceiver] error: " + ex.Message);
            }

            return result;
        }

        #region Screen Management

        /// <summary>
        /// Determines whether device screen is on or not.
        /// </summary>
        /// <param name="context">
        /// Callers Context interface.
        /// </param>
        /// <returns>
        /// Boolean result of locked status.
        /// </returns>
        private bool IsScreenOn(Context context)
        {
            // Below API 20 this asks PowerManager directly. Otherwise any display whose state is
            // not Off counts as on, so dozing displays also count. It returns false on error.
            try
            {
                if ((int)Build.VERSION.SdkInt < 20)
                {
                    var powerManager = (PowerManager)context.GetSystemService(Context.PowerService);
                    var isScreenOn = powerManager.IsScreenOn;
                    return isScreenOn;
                }
                var displayManager = (Android.Hardware.Display.DisplayManager)context.GetSystemService(Context.DisplayService);
                // If any of the displays are on, the split is not locked.
                bool screenOn = false;
                foreach (Android.Views.Display display in displayManager.GetDisplays())
                {
                    if (display.State != Android.Views.DisplayState.Off)
                    {
                        screenOn = true;
                    }
                }
                return screenOn;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            return false;
        }

        // GetMyMemoryState fills in this process's importance. Anything other than Foreground
        // counts as background; for example, a process with only a foreground service reports
        // ForegroundService and is treated as background.
        private bool IsApplicationInTheBackground()
        {
            var isInBackground = false;
            Android.App.ActivityManager.RunningAppProcessInfo myProcess = new Android.App.ActivityManager.RunningAppProcessInfo();
            Android.App.ActivityManager.GetMyMemoryState(myProcess);
            isInBackground = myProcess.Importance != Android.App.Importance.Foreground;
            return isInBackground;
        }

        // True only when the keyguard is restricting input; lookup errors are logged and read as
        // unlocked.
        private bool IsScreenLocked(Context context)
        {
            try
            {
                var manager = (KeyguardManager)context.GetSystemService(Context.KeyguardService);
                if (manager.InKeyguardRestrictedInputMode())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            return false;
        }

        #endregion

        #region Notifications

        // Sets the notification stream to its maximum; flag 0 shows no volume UI and plays no
        // feedback sound. Under Do Not Disturb without policy access, changing volume can throw
        // SecurityException, which is caught and logged.
        private void IncreaseVolume(Context context)
        {
            try
            {
                Logger.Info("Attempting to increase volume.");
                var audioManager = (AudioManager)context.GetSystemService(Context.AudioService);

                if (audioManager != null)
                {
                    audioManager.SetStreamVolume(Stream.Notification, audioManager.GetStreamMaxVolume(Stream.Notification), 0);
                }

                Logger.Info("IncreaseVolume was successful");
            }
            catch (Java.Lang.SecurityException securityEx)
            {
                Logger.Error("Notification Policy Access Denied - Alarms cannot sound.");
                Logger.Debug("MediaPlayer Failure: " + securityEx);
            }
            catch (RemoteException remoteEx)
            {
                Logger.Error("Do Not Disturb Active! - Alert cannot sound.");
                Logger.Debug("MediaPlayer Failure: " + remoteEx);
            }
            catch (Exception e)
            {
                Logger.Error("MediaPlayer Fail: " + e);
            }
        }

        // Copies positive list or timed-log ids onto the intent under the keys checklistId and
        // timedLogId. If the Forms app is running, it also asks the app to open that item when it
        // resumes. Zero or negative ids leave the intent unchanged.
        private void SetNotificationValues(int listId, int timedLogId, Intent intent)
        {
            if (listId > 0 || timedLogId > 0)
            {
                Logger.Info($"StartList() listId = {listId}");
                Logger.Info($"StartList() timedLogId = {timedLogId}");

                if (listId > 0)
                {
                    intent.PutExtra("checklistId", listId);
                }

                if (timedLogId > 0)
                {
                    intent.PutExtra("timedLogId", timedLogId);
                }

                // The cast assumes Application.Current is the App type; when it is null, the
                // extras have already been written and only the app request is skipped.
                var app = (App)Xamarin.Forms.Application.Current;

                if (app == null)
                {
                    Logger.Info("[AlarmBroadcastReceiver] Xamarin.Forms Application.Current is null - Activity started without app running.");
                    
                    return;
                }

                Logger.Info("[AlarmBroadcastReceiver] Xamarin.Forms Application.Current is NOT null - Activity started while app IS running.");
                    
                if (listId > 0)
                {
                    Logger.Info($"[AlarmBroadcastReceiver] Requesting to open checklist {listId} on Application.Current");

                    app.OpenChecklistOnAppResume(listId);
                }

                if (timedLogId > 0)
                {
                    Logger.Info($"[AlarmBroadcastReceiver] Requesting to open timed log {timedLogId} on Application.Current");

                    app.OpenTimedLogOnAppResume(timedLogId);
                }
            }

            return;
        }

        #endregion

        #region Java Wake Locks

        // True on battery and also when the check fails, so errors lean toward skipping the log
        // push. AC, USB and wireless power all return false.
        private bool IsOnBattery()
        {
            bool isOn = false;
            try
            {
                // https://stackoverflow.com/questions/1456841/how-to-start-charging-an-android-device-programmatically
                // https://tutorial.eyehunts.com/android/how-to-check-android-phone-battery-power-source-api-example/
                var powerSource = Xamarin.Essentials.Battery.PowerSource; // 1 if on battery
                if (powerSource == BatteryPowerSource.Battery)
                {
                    isOn = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Battery Could not be checked... Flagging true: {e}");
                isOn = true;
            }

            return isOn;
        }

        // A full wake lock with AcquireCausesWakeup turns the screen on; OnAfterRelease keeps it
        // lit briefly after release. It is not reference-counted, so a single Release frees it
        // however many times Acquire ran. Acquire has no timeout, so the lock lasts until
        // ReleaseWakeLock. Each call replaces the field with a new lock.
        private void AcquireWakeLock(Context context)
        {
            try
            {
                // Android Developer Wake Lock Implementation
                // https://developer.android.com/reference/android/os/PowerManager
                // Levels of implementation in descending order of power conservation:
                // https://stackoverflow.com/questions/2481315/options-for-waking-up-an-android-phone
                // https://commonsware.com/blog/2019/09/26/wakelocks-android-10-play-store.html#:~:text=Play%20Store%20(Not!)&text=Beware%20of%20any%20re%2Dengineering,have%20to%20do%20their%20work.
                PowerManager powerManager = (PowerManager)context.GetSystemService(Context.PowerService);

                const WakeLockFlags levelAndFlags = WakeLockFlags.Full
                | WakeLockFlags.AcquireCausesWakeup
                | WakeLockFlags.OnAfterRelease;

                WakeLock = powerManager.NewWakeLock(levelAndFlags, "BRIREVAN");
                WakeLock.SetReferenceCounted(false);

                Logger.Info("Acquiring alarm WakeLock");
                WakeLock.Acquire();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.StackTrace);
            }
        }

        private void ReleaseWakeLock()
        {
            // Clearing the field after Release makes any later call a no-op, which is why several
            // paths can call this in turn.
            if (WakeLock != null)
            {
                Logger.Info("********** Releasing Wake Lock! from AlarmBroadcastReceiver.");
                WakeLock.Release();
                WakeLock = null;
            }
        }

        #endregion

        #region Memory Debugging BRIREVAN-1546

        // Logs RAM figures from the device diagnostics. A negative AvailableRam marks the figures
        // as unavailable and logs only a notice. With no device info service the ?. chain yields
        // nulls and the lines print with blank values.
        private void DisplayMemoryInfo()
        {
            // Native Heap Memory Usage
            var deviceDiag = deviceInfoService?.GetDeviceDiagnostics();
            if(deviceDiag != null)
            {
                if(deviceDiag.AvailableRam < 0)
                {
                    Logger.Info("Device RAM Information Not Available");
                    return;
                }
            }

            // The "0.##" format keeps at most two decimals, so 123.456 prints as 123.46 and 12.0
            // as 12.
            Logger.Info($"Debug Native Heap Usage: {deviceDiag?.AllocatedRam:0.##} MB allocated of {deviceDiag?.AvailableRam:0.##} MB ({deviceDiag?.FreeRam:0.##} MB free)");
            Logger.Info($"Memory Usage: {deviceDiag?.UsedRam:0.##} MB");
        }
        #endregion
    }
}
