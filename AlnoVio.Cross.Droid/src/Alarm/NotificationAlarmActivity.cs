/*
 * Handles actions on notifications in an invisible, single-instance activity that finishes as soon
 * as it has acted. OnCreate resolves services and takes a wake lock; they come from ServiceLocator
 * when the Forms app is alive, otherwise a fresh service graph is built. OnResume runs Process,
 * which dispatches on intent extras, then releases the lock and finishes. Dispatch goes in this
 * order: a dismissal ends early; otherwise the posted notification is removed, a snooze
 * reschedules the item five minutes ahead, and anything else routes a checklist, timed log,
 * message or sensor alert into the running app or launches MainActivity. Opening a message
 * completes later through a callback that reads _currentMessageId.
 */
namespace AlnoVio.Cross.Droid.Alarm
{
    using Android.OS;
    using AlnoVio.Core;
    using AlnoVio.Core.Contracts.Services;
    using AlnoVio.Core.Helpers;
    using AlnoVio.Core.Models.PushNotification;
    using AlnoVio.Core.Services;
    using AlnoVio.Cross.Droid.Services;
    using AlnoVio.Cross.Services;
    using AlnoVio.Logging;
    using System;
    using System.Collections.Generic;
    using AlnoVio.Core.Data;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using PCLStorage;
    using FileSystem = PCLStorage.FileSystem;
    using AlnoVio.Core.Contracts;
    using Acr.UserDialogs;
    using AlnoVio.Cross.Droid.Controls;
    using Android.Content;

    [Android.App.Activity(
        Label = "RensaZa NotificationAlarmActivity",
        LaunchMode = Android.Content.PM.LaunchMode.SingleInstance,
        ParentActivity = typeof(MainActivity),
        Theme = "@android:style/Theme.NoDisplay",
        NoHistory = true,
        Exported = false)]
    public class NotificationAlarmActivity : Android.App.Activity
    {
        bool _isAppRunning;
        /// <summary>
        /// Id of the message waiting for the refresh callback, with -1 meaning none. It is set
        /// before RefreshMessages starts and reset once the callback uses it.
        /// </summary>
        int _currentMessageId = -1;

        IDeviceInfoService deviceInfoService;
        INotificationService notificationService;
        IChecklistService checklistService;
        ITimedLogService timedLogService;
        ITimeService timeService;
        ISettingsService settingsService;
        ISyncService syncService;
        IAuthenticationService authService;
        ICustomerTaskResponseService customerTaskResponseService;

        /// <summary>
        /// Same static slot pattern as NotificationActivity: set in OnCreate, and cleared in
        /// Process, StartApp and OnDestroy.
        /// </summary>
        public static Android.App.Activity CurrentAlarm { get; private set; }
        PowerManager.WakeLock WakeLock;
        bool IsSyncStarted;

        Android.App.NotificationManager notificationManager;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            Logger.Info("NotificationAlarmActivity:OnCreate()");
            base.OnCreate(savedInstanceState);

            SetupDependencies();

            CurrentAlarm = this;
            AcquireWakeLock();
        }

        /// <summary>
        /// PerformActionOnNewIntent contains no await, so it runs to completion before the lock is
        /// released and the activity finishes. StartApp inside it may already have released the
        /// lock; the second release does nothing.
        /// </summary>
        private void Process()
        {
            Logger.Info("Processing NotificationAlarmActivity... ");

            //fetch the values
            PerformActionOnNewIntent();

            ReleaseWakeLock();
            CurrentAlarm = null;
            Finish();
        }

        private async void PerformActionOnNewIntent()
        {
            // A missing extra reads as 0. Snooze, start, delete and cancel work as flags: any
            // positive value turns them on.
            int listId = Intent?.GetIntExtra("list_id", 0) ?? 0;
            int timedLogId = Intent?.GetIntExtra("timed_log_task_id", 0) ?? 0;

            int snoozeId = Intent?.GetIntExtra("notification_snooze", 0) ?? 0;
            int startId = Intent?.GetIntExtra("notification_start", 0) ?? 0;
            int groupId = Intent?.GetIntExtra("notification_group_id", 0) ?? 0;
            int deleteId = Intent?.GetIntExtra("notification_delete", 0) ?? 0;
            int cancelId = Intent?.GetIntExtra("notification_cancel", 0) ?? 0;

            // The message id is tested with != 0 everywhere in this method, while StartApp
            // forwards it only when it is positive.
            int messageId = Intent?.GetIntExtra("message_exteranl_id", 0) ?? 0;

            string title = Intent?.GetStringExtra("notification_title");
            string body = Intent?.GetStringExtra("notification_body");
            string tag = Intent?.GetStringExtra("notification_tag");

            Logger.Info($"PerformActionOnNewIntent() notification: {groupId}, tag: {tag}");
            // A dismissal wins over every other action. The notification is removed only when the
            // cancel flag is also set.
            if (deleteId > 0)
            {
                Logger.Info($"************************************** User dismissed notification for id: {groupId}, tag: {tag}, title: {title}, message: {body}");
                if (cancelId > 0)
                {
                    notificationManager.Cancel(tag, groupId);
                }
                return;
            }
            // With a tag present, the notification is removed before any snooze or open action.
            if (!string.IsNullOrEmpty(tag))
            {
                Logger.Info($"PerformActionOnNewIntent() canceling notification: {groupId}, tag: {tag}, title: {title}, message: {body}");
                notificationManager.Cancel(tag, groupId);
            }
            Logger.Info($"*********************************************** snooze interaction: {snoozeId}, start interaction: {startId}, title: {title}, message: {body}");
            // Snooze picks one item by priority: checklist, then timed log, then message. Example:
            // listId 7 with timedLogId 3 reschedules only checklist 7, to now plus 5 minutes. If
            // snooze is set but no id is, execution falls through to the open path.
            if (snoozeId > 0)
            {
                if (listId > 0 || timedLogId > 0 || messageId != 0)
                {
                    ISchedulable schedulable = null;
                    var snoozeDateTime = TimeHelper.Now.AddMinutes(5d);
                    if (listId > 0)
                    {
                        schedulable = checklistService.GetChecklist(listId);
                    }
                    else if (timedLogId > 0)
                    {
                        schedulable = timedLogService.GetTimedLogTask(timedLogId);
                    }
                    else if (messageId != 0)
                    {
                        // A message is rebuilt from the extras, carrying its id under the "id"
                        // data key, and rescheduled directly. It does not go through ISchedulable.
                        var message = new Message();
                        IDictionary<string, string> data = new Dictionary<string, string>();
                        string messageBody = Intent?.GetStringExtra("notification_body");
                        string messageTitle = Intent?.GetStringExtra("notification_title");
                        data.Add("id", messageId.ToString());

                        message.Data = data;
                        message.Body = messageBody;
                        message.Title = messageTitle;
                        notificationService.ScheduleMessage(message, snoozeDateTime);
                        return;
                    }
                    // A null result, such as an unknown id, is logged and nothing is scheduled.
                    if (schedulable != null)
                    {
                        Logger.Info($"Scheduling ID {schedulable.Id} for {snoozeDateTime}");
                        notificationService.Schedule(schedulable, snoozeDateTime);
                    }
                    else
                    {
                        Logger.Info($"Snooze failed for checklist ID {listId}");
                    }
                    return;
                }
            }

            Logger.Info($"StartList() listId = {listId}");
            Logger.Info($"StartList() timedLogId = {timedLogId}");
            Logger.Info($"StartList() messageId = {messageId}");
            // Open list on app resume
            if (listId > 0)
            {
                // These extras go on this activity's own Intent. StartApp builds a separate intent
                // for MainActivity.
                Intent?.PutExtra("checklistId", listId);
            }
            if (timedLogId > 0)
            {
                Intent?.PutExtra("timedLogId", timedLogId);
            }
            Logger.Warn($"MessageId Found => {messageId}");
            if (messageId != 0)
            {
                Intent?.PutExtra("messageId", messageId);
            }

            // Check if app is running
            var app = (Xamarin.Forms.Application.Current as App);
            if (app == null)
            {
                Logger.Info($"[NotificationAlarmActivity] Xamarin.Forms Application.Current is null - Activity started without app running.");
                // Start app immediately
                StartApp(false, listId, timedLogId, messageId);
                return;
            }
            Logger.Info($"[NotificationAlarmActivity] Xamarin.Forms Application.Current is NOT null - Activity started while app IS running.");
            // If the background check throws, the value stays false. The app is then treated as in
            // the foreground and MainActivity is still brought forward.
            bool isBackground = false;
            try
            {
                isBackground = IsApplicationInTheBackground();
            }
            catch (Exception e)
            {
                Logger.Error(e.StackTrace);
            }
            if (!string.IsNullOrEmpty(title))
            {
                // The match is case-sensitive on "Sensor" or "Alert". On a match the method
                // returns early, skipping checklist, timed log and message routing and StartApp,
                // so no MainActivity launch happens from here.
                if (title.Contains("Sensor") || title.Contains("Alert"))
                {
                    Logger.Info("Sensor Alert found!");
                    Intent?.PutExtra("sensorAlert", true);
                    app.OpenAlertStringOnAppResult(title, body, true);
                    return;
                }
            }
            if (listId > 0)
            {
                Logger.Info($"[NotificationAlarmActivity] Requesting to open checklist {listId} on Application.Current");
                // The second argument is true when the app was in the foreground.
                app.OpenChecklistOnAppResume(listId, !isBackground);
            }
            if (timedLogId > 0)
            {
                Logger.Info($"[NotificationAlarmActivity] Requesting to open timed log {timedLogId} on Application.Current");
                app.OpenTimedLogOnAppResume(timedLogId, !isBackground);
            }
            if (messageId != 0)
            {
                // The id has to be stored before RefreshMessages starts, because the callback
                // reads it from this field.
                _currentMessageId = messageId;
                Logger.Info($"[NotificationAlarmActivity] Requesting to open message {messageId} on Application.Current");
                TaskCompletedCallback callback = new TaskCompletedCallback(CustomerMessageDefinitionsCompleted);
                PushNotificationRegistrationProcess.RefreshMessages(callback);
            }
            // StartApp runs right away; it does not wait for the message refresh callback.
            StartApp(isBackground, listId, timedLogId, messageId);
        }

        /// <summary>
        /// Runs after message definitions are refreshed; taskResult is only logged. If the
        /// background check throws, the flag stays true. Otherwise it is the inverse of
        /// IsApplicationInTheBackground, so true means foreground. Resetting the id to -1 keeps a
        /// repeated callback from opening the message again.
        /// </summary>
        private void CustomerMessageDefinitionsCompleted(bool taskResult)
        {
            Logger.Info($"PullCustomerMessageDefinitions have completed. Result: {taskResult}");
            var app = (Xamarin.Forms.Application.Current as App);
            if (app == null)
            {
                Logger.Error("Unable to open Xamarin.Forms.Application.Current is NULL.");
                return;
            }
            if (_currentMessageId < 0)
            {
                Logger.Error("Unable to open message. No id found for index < 0.");
                return;
            }
            bool isFromBackground = true;
            try
            {
                isFromBackground = !IsApplicationInTheBackground();
            }
            catch (Exception e)
            {
                Logger.Error(e.StackTrace);
            }
            app.OpenMessageOnAppResume(_currentMessageId, isFromBackground);
            _currentMessageId = -1;
        }

        /// <summary>
        /// GetMyMemoryState fills in the importance of this app's own process. Any level other than
        /// Foreground, such as Visible or Service, counts as background.
        /// </summary>
        bool IsApplicationInTheBackground()
        {
            bool isInBackground = false;

            var appProcessInfo = new Android.App.ActivityManager.RunningAppProcessInfo();
            Android.App.ActivityManager.GetMyMemoryState(appProcessInfo);
            isInBackground = appProcessInfo.Importance != Android.App.Importance.Foreground;

            return isInBackground;
        }

        /// <summary>
        /// Builds the service graph in dependency order when the Forms app is not running. Each
        /// constructor takes services created above it, so moving a line above its inputs breaks
        /// the build. Instances made here are separate from any the app creates later.
        /// </summary>
        private void SetupDependencies()
        {
            Logger.Info("Setting up dependencies for alarm activity...");
            notificationManager = (Android.App.NotificationManager)GetSystemService(NotificationService);

            _isAppRunning = Xamarin.Forms.Application.Current != null;
            if (_isAppRunning)
            {
                Logger.Info("App is running - resolving dependencies from app's dependency container...");
                settingsService = ServiceLocator.Current.Settings;
                deviceInfoService = ServiceLocator.Current.Resolve<IDeviceInfoService>();
                notificationService = ServiceLocator.Current.Resolve<INotificationService>();
                checklistService = ServiceLocator.Current.Resolve<IChecklistService>();
                timedLogService = ServiceLocator.Current.Resolve<ITimedLogService>();
                timeService = ServiceLocator.Current.Resolve<ITimeService>();
                customerTaskResponseService = ServiceLocator.Current.Resolve<ICustomerTaskResponseService>();
            }
            else
            {
                Logger.Info("App is NOT running - instantiating new dependencies...");
                settingsService = new SettingsService();
                deviceInfoService = new DeviceInfoService(settingsService);
                SqliteRensaZaDatabase database = new SqliteRensaZaDatabase();
                FileSystemService fileService = new FileSystemService(FileSystem.Current);
                ApiDataCache dataCache = new ApiDataCache(fileService);

                ApiDataService apiDataService = new ApiDataService(
                    new ApiClient(),
                    deviceInfoService,
                    fileService,
                    dataCache,
                    settingsService,
                    database);

                AndroidSystemTimeService systemTime = new AndroidSystemTimeService();
                timeService = new TimeService(
                    systemTime, settingsService);

                CustomerInfoService customerInfoService = new CustomerInfoService(
                    database,
                    apiDataService,
                    settingsService,
                    timeService);

                // LocalizationService
                LocalizationService localization = new LocalizationService(
                    database,
                    settingsService
                );

                notificationService = new NotificationService();
                ColorPicker colorPicker = new ColorPicker();
                DialogService dialogService = new DialogService(colorPicker);

                checklistService = new ChecklistService(
                    apiDataService,
                    database,
                    fileService,
                    notificationService,
                    timeService,
                    localization,
                    settingsService,
                    dialogService);

                timedLogService = new TimedLogService(
                    apiDataService,
                    database,
                    timeService,
                    notificationService,
                    settingsService
                );
                customerTaskResponseService = new CustomerTaskResponseService(
                    apiDataService,
                    database,
                    timeService,
                    notificationService,
                    settingsService,
                    fileService);
            }
        }

        /// <summary>
        /// Process runs on every resume; since Process finishes the activity, it normally runs once
        /// per launch.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            Logger.Info("NotificationAlarmActivity:OnResume()");
            Process();
        }

        protected override void OnPause()
		{
            base.OnPause();
            Logger.Info("NotificationAlarmActivity:OnPause()");
        }

        /// <summary>
        /// When isBackground is true nothing is launched; only cleanup runs. Otherwise MainActivity
        /// is reused or started with the same flags NotificationActivity uses, carrying the
        /// positive ids as extras.
        /// </summary>
        private void StartApp(bool isBackground, int listId, int timedLogId, int messageId)
        {
            Logger.Debug("NotificationAlarmActivity:StartApp()");
            if (!isBackground)
            {
                var activityFlags = ActivityFlags.FromBackground |
                                    ActivityFlags.ReorderToFront |
                                    ActivityFlags.NoUserAction |
                                    ActivityFlags.SingleTop |
                                    ActivityFlags.ClearTop |
                                    ActivityFlags.NewTask;
                Android.Content.Intent intent = new Android.Content.Intent(this, typeof(MainActivity));
                if (listId > 0)
                {
                    intent.PutExtra("checklistId", listId);
                }
				if (timedLogId > 0)
				{
					intent.PutExtra("timedLogId", timedLogId);
				}
				if (messageId > 0)
				{
					intent.PutExtra("messageId", messageId);
				}
				intent.SetFlags(activityFlags);

                StartActivity(intent);
            }
            CurrentAlarm = null;
            ReleaseWakeLock();
            Finish();
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            Logger.Debug("NotificationAlarmActivity:OnDestroy()");
            CurrentAlarm = null;
            Finish();
            base.OnDestroy();
        }

        #region WakeLock management

        /// <summary>
        /// Same flags as NotificationActivity: the screen turns on at acquire and one Release ends
        /// the lock. Each activity holds its own lock object even though the tag is the same.
        /// </summary>
        void AcquireWakeLock()
        {
            var pm = (PowerManager)GetSystemService(PowerService);
            var wakeLockFlags = WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup | WakeLockFlags.OnAfterRelease;
            WakeLock = pm.NewWakeLock(wakeLockFlags, "BRIREVAN_NOTIFICATION");
            WakeLock.SetReferenceCounted(false);

            Logger.Info("Acquiring NotificationAlarmActivity WakeLock");
            WakeLock.Acquire();
        }

        void ReleaseWakeLock()
        {
            // Both StartApp and Process call this, so the null check turns the second call into a
            // no-op.
            if (WakeLock != null)
            {
                Logger.Info("Releasing NotificationAlarmActivity WakeLock");
                WakeLock.Release();
                WakeLock = null;
            }
        }
        #endregion
    }
}
