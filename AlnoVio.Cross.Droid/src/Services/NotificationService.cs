/*
 * Schedules and cancels Android alarms that later fire AlarmBroadcastReceiver for checklists,
 * timed logs, data and log syncs, credential updates, user messages and alert notifications. It
 * also keeps an in-memory publish/subscribe registry of observers per topic. A public Schedule
 * call dispatches on the Type string to a typed overload. That overload builds the broadcast
 * intent through CreateIntent, resolves the trigger time, and passes an integer request code to
 * the private Schedule(Intent, ...) that talks to AlarmManager. Cancel rebuilds the same intent
 * and request code so Android finds the same pending intent. CreateNotificationChannels sets up
 * five sound channels on Android 8 and later, and moves them to new ids whenever the app or OS
 * version changes.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using AlnoVio.Cross.Droid.Alarm;
using System.Threading.Tasks;
using System.Net.Http;
using AlnoVio.Core.Services;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using AlnoVio.Core.Models.PushNotification;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Extensions;
using AlnoVio.Core.Data;
using Xamarin.Essentials;
using AlnoVio.Core;
using AlnoVio.Core.Models;
using Android.OS;
using Android.Net;
using AlnoVio.Core.Resources;

namespace AlnoVio.Cross.Droid.Services
{
    /// <summary>
    /// Notification service.
    /// </summary>
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// Offset added to timed log ids both in Schedule(TimedLogTask) and in Cancel, so both
        /// build the same request code; task id 42 becomes request code 6000042.
        /// </summary>
        private const int _timedLogIdBuffer = 6000000;
        private const int ToastNotificationId = 1000;

        /// <summary>
        /// Identifier and the android id
        /// </summary>
        /// <value>The identifiers.</value>
        Dictionary<string, int> Identifiers { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// Alarm Tone resoruce mappings
        /// </summary>
        int AlarmResource
        {
            // Raw resource id of the default alarm sound; CreateNotificationChannels turns it into
            // an android.resource URI for the main application channel and stores that URI in
            // settings.
            get => Resource.Raw.alert;
        }

        /// <summary>
        /// Raw resource id of the loud alarm sound, used for the loud channel in the same way.
        /// </summary>
        int LoudAlarmResource
        {
            get => Resource.Raw.alert_loud_alarm;
        }

        /// <summary>
        /// Raw resource id of the peaceful banjo sound, used for its own channel and stored under
        /// the RingtoneRainUri setting.
        /// </summary>
        int PeacefulBanjoResource
        {
            get => Resource.Raw.alert_peaceful_banjo;
        }

        /// <summary>
        /// Raw resource id of the sensor alert sound, used for the sensor channel.
        /// </summary>
        int SensorAlertResource
        {
            get => Resource.Raw.default_sensor;
        }

        /// <summary>
        /// The observers.
        /// </summary>
        private IDictionary<string, IDictionary<string, IObserver<Message>>> Observers = new Dictionary<string, IDictionary<string, IObserver<Message>>>();

        /// <summary>
        /// Last Int32, Increment with NextId
        /// </summary>
        int lastId;

        /// <summary>
        /// </summary>
        /// <value>The next identifier.</value>
        int NextId
        {
            // Each read increments the counter before returning it. The first value is therefore
            // 1, and no two reads on one instance return the same value. Reading it only to
            // inspect it consumes an id.
            get
            {
                lastId++;
                return lastId;
            }
        }

        /// <summary>
        /// Registers the identifiers for checklists.
        /// </summary>
        public void RegisterIdentifiers(IList<ISchedulable> schedulables)
        {
        }

        /// <summary>
        /// Registers the identifier.
        /// </summary>
        /// <returns>The identifier.</returns>
        /// <param name="identifier">Identifier.</param>
        int RegisterIdentifier(string identifier)
        {
            // A repeated identifier always maps back to the integer it got the first time; only an
            // unseen string takes a fresh value from NextId and is recorded.
            if (Identifiers.ContainsKey(identifier))
            {
                return Identifiers[identifier];
            }

            int id = NextId;
            Identifiers.Add(identifier, id);

            return id;
        }

        /// <summary>
        /// Manager propery for AlarmManager
        /// </summary>
        AlarmManager manager;
        private AlarmManager Manager
        {
            get
            {
                // The system AlarmManager is fetched on first use and cached;
                // PlatformScheduleCheck treats a null result as a missing manager and reports no
                // permission.
                if (manager == null)
                {
                    manager = (AlarmManager)Android.App.Application.Context.GetSystemService(Context.AlarmService);
                }
                return manager;
            }
        }

        /// <summary>
        /// Create an Intent to Fire to Start the alarm.
        /// </summary>
        /// <returns>The intent.</returns>
        /// <param name="schedulable">Schedulable.</param>
        /// <param name="overrideDate">Override date.</param>
        private Intent CreateIntent(ISchedulable schedulable, DateTime? overrideDate)
        {
            // Without an override this uses TriggerDate, or the default date when the schedulable
            // has no trigger date.
            var time = overrideDate ?? schedulable.TriggerDate ?? default(DateTime);

            // Every schedulable type targets the same receiver class, so the request code chosen
            // later is the only thing that keeps their alarms apart.
            var intent = new Intent(Android.App.Application.Context, typeof(AlarmBroadcastReceiver));
            // Each branch writes extras under keys specific to the schedulable type, and those
            // exact keys are the contract with whatever reads the intent. A Type matching no
            // branch adds no type-specific extras, but the common extras below are still set.
            if (schedulable.Type == "Checklist")
            {
                intent.PutExtra("list_id", schedulable.Id);
                intent.PutExtra("list_name", schedulable.Title);
            }
            else if (schedulable.Type == "TimedLog")
            {
                intent.PutExtra("timed_log_task_id", schedulable.Id);
                intent.PutExtra("timed_log_name", schedulable.Body);
                intent.PutExtra("timed_log_product_type", schedulable.ProductType);
            }
            else if (schedulable.Type == "ScheduledSync")
            {
                intent.PutExtra("scheduled_sync_task_id", schedulable.Id);
            }
            else if (schedulable.Type == "ScheduledLogSync")
            {
                intent.PutExtra("scheduled_log_sync_task_id", schedulable.Id);
            }
            else if (schedulable.Type == "BackgroundSchedulable")
            {
                // A direct cast: when Type says BackgroundSchedulable, the object must really be
                // one, or this throws InvalidCastException.
                var s = (BackgroundSchedulable)schedulable;
                // The title, body, invite code, account name and both tokens all travel in the
                // intent, so the alarm carries them when it fires. Any of them may be null,
                // because ScheduleCredentialUpdate fills only the credential pair it found.
                intent.PutExtra("background_task_id", s.Id);
                intent.PutExtra("background_task_title", s.Title);
                intent.PutExtra("background_task_body", s.Body);
                intent.PutExtra("background_invite_code", s.InviteCode);
                intent.PutExtra("background_account_name", s.AccountName);
                intent.PutExtra("background_auth_token", s.AuthToken);
                intent.PutExtra("background_refresh_token", s.RefreshToken);
            }
            else if (schedulable.Type == "NotificationSchedulable")
            {
                intent.PutExtra("notification_id", schedulable.Id);
                intent.PutExtra("notification_title", schedulable.Title);
                intent.PutExtra("notification_body", schedulable.Body);
            }
            else if (schedulable.Type == "MessageSchedulable")
            {
                intent.PutExtra("message_id", schedulable.Id);
                intent.PutExtra("notification_title", schedulable.Title);
                intent.PutExtra("notification_body", schedulable.Body);
                // The pattern test guards only the external id. A schedulable whose Type is
                // MessageSchedulable but whose class differs still gets the id, title and body
                // extras.
                if (schedulable is MessageSchedulable messageSchedulable)
                {
                    string messageId = messageSchedulable.ExternalMessageId;
                    if (!string.IsNullOrEmpty(messageId) && int.TryParse(messageId, out int externalId))
                    {
                        Logger.Info("Adding external message id for MessageSchedulable: " + messageId);
                        // The extra is stored as an int, so it is added only when the external id
                        // is an integer string. The key is spelled exactly as
                        // written here, and the receiver must read it under the same spelling.
                        intent.PutExtra("message_exteranl_id", externalId);
                    }
                }

            }

            // A fresh GUID makes the tag unique for every intent built, even when the same
            // schedulable is built twice; the Identifier suffix keeps it traceable in logs.
            var broadcastTag = Guid.NewGuid().ToString() + "_" + schedulable.Identifier;
            intent.PutExtra("notification_tag", broadcastTag);

            // The hour and minute are stored as strings taken from the resolved time. With no
            // override and no TriggerDate they are "0" and "0". A checklist alarm fires at
            // GetAlertDate, but these extras come from TriggerDate or the override.
            intent.PutExtra("alarm_id", schedulable.Identifier);
            intent.PutExtra("alarm_hour", time.Hour.ToString());
            intent.PutExtra("alarm_minutes", time.Minute.ToString());

            return intent;
        }

        /// <summary>
        /// Schedule the specified schedulable.
        /// </summary>
        /// <param name="schedulable">Schedulable.</param>
        public void Schedule(ISchedulable schedulable, DateTime? overrideDate = null)
        {
            var time = overrideDate ?? schedulable.TriggerDate;
            // Dispatch uses the Type string, not the runtime class. The as cast yields null when
            // the object is of another class, and the typed overload then receives null. A Type
            // matching no branch schedules nothing. Each local has the static typed class, so
            // every call binds to its typed overload at compile time and never back to this
            // method.
            if ("Checklist" == schedulable.Type)
            {
                var list = schedulable as Checklist;
                Schedule(list, overrideDate);
            }
            else if ("TimedLog" == schedulable.Type)
            {
                var timedLog = schedulable as TimedLogTask;
                Schedule(timedLog, overrideDate);
            }
            else if ("ScheduledSync" == schedulable.Type)
            {
                var task = schedulable as ScheduledSync;
                Schedule(task, overrideDate);
            }
            else if ("ScheduledLogSync" == schedulable.Type)
            {
                var task = schedulable as ScheduledLogSync;
                Schedule(task, overrideDate);
            }
            else if ("BackgroundSchedulable" == schedulable.Type)
            {
                var task = schedulable as BackgroundSchedulable;
                Schedule(task, overrideDate);
            }
            else if ("NotificationSchedulable" == schedulable.Type)
            {
                var task = schedulable as NotificationSchedulable;
                Schedule(task, overrideDate);
            }
            else if ("MessageSchedulable" == schedulable.Type)
            {
                var task = schedulable as MessageSchedulable;
                Schedule(task, overrideDate);
            }
        }

        /// <summary>
        /// Schedule the specified checklist.
        /// </summary>
        /// <param name="list">Checklist.</param>
        public void Schedule(Checklist list, DateTime? overrideDate = null)
        {
            // The intent is built before the time checks, so it is built even when nothing gets
            // scheduled; an override always wins over the checklist's own GetAlertDate.
            Intent intent = CreateIntent(list, overrideDate);
            DateTime? scheduledTime = overrideDate.HasValue ? overrideDate.Value : list.GetAlertDate();

            // Null and past times are logged and dropped rather than thrown. The comparison is
            // strictly less than TimeHelper.Now, so a time equal to now still schedules.
            if (!scheduledTime.HasValue)
            {
                Logger.Info("Alarm for checklist '" + list.Name + "' not scheduled because its schedule time is null.");
                return;
            }
            else if (scheduledTime < TimeHelper.Now)
            {
                Logger.Info("Alarm for checklist '" + list.Name + "' not scheduled because its schedule time is in the past.");
                return;
            }

            // The request code is the entity id read through EntityBase, with no offset.
            Schedule(intent, ((EntityBase)list).Id, list.Name, scheduledTime.Value);
        }

        /// <summary>
        /// Schedule the specified timed log.
        /// </summary>
        /// <param name="task">Timed log task.</param>
        public void Schedule(TimedLogTask task, DateTime? overrideDate = null)
        {
            Intent intent = CreateIntent(task, overrideDate);
            // Timed logs take their time from TriggerTime, not TriggerDate, when no override is
            // given.
            DateTime? scheduledTime = overrideDate.HasValue ? overrideDate.Value : task.TriggerTime;

            if (!scheduledTime.HasValue)
            {
                Logger.Info("Alarm for timed log '" + task.Body + "' not scheduled because its schedule time is null.");
                return;
            }
            else if (scheduledTime < TimeHelper.Now)
            {
                Logger.Info("Alarm for timed log '" + task.Body + "' not scheduled because its schedule time is in the past.");
                return;
            }

            // The offset here must match the one added in Cancel; task id 7 gives request code
            // 6000007, and Cancel adds the same 6000000.
            Schedule(intent, _timedLogIdBuffer + ((EntityBase)task).Id, task.Body, scheduledTime.Value);
        }

        /// <summary>
        /// Schedule the specified sync.
        /// </summary>
        /// <param name="task">Task.</param>
        public void Schedule(ScheduledSync task, DateTime? overrideDate = null)
        {
            // Same flow as the checklist overload, using TriggerDate.
            Intent intent = CreateIntent(task, overrideDate);
            DateTime? scheduledTime = overrideDate.HasValue ? overrideDate.Value : task.TriggerDate;

            if (!scheduledTime.HasValue)
            {
                Logger.Info("Alarm for scheduled sync '" + task.Identifier + "' not scheduled because its schedule time is null.");
                return;
            }
            else if (scheduledTime < TimeHelper.Now)
            {
                Logger.Info("Alarm for scheduled sync '" + task.Identifier + "' not scheduled because its schedule time is in the past.");
                return;
            }
            // The Id is used as the request code as is. For syncs created by ScheduleSync it is
            // the negative clock value derived there.
            Schedule(intent, task.Id, task.Identifier, scheduledTime.Value);
        }

        /// <summary>
        /// Schedule the specified task.
        /// </summary>
        /// <param name="task">Task.</param>
        public void Schedule(ScheduledLogSync task, DateTime? overrideDate = null)
        {
            // Same flow as the other overloads, using TriggerDate; log sync ids from
            // ScheduleLogPush are negative clock values.
            Intent intent = CreateIntent(task, overrideDate);
            DateTime? scheduledTime = overrideDate.HasValue ? overrideDate.Value : task.TriggerDate;

            if (!scheduledTime.HasValue)
            {
                Logger.Info("Alarm for scheduled log sync '" + task.Identifier + "' not scheduled because its schedule time is null.");
                return;
            }
            else if (scheduledTime < TimeHelper.Now)
            {
                Logger.Info("Alarm for scheduled log sync '" + task.Identifier + "' not scheduled because its schedule time is in the past.");
                return;
            }


            // The request code is the task Id as is, matching CreateIntent's
            // scheduled_log_sync_task_id extra.
            Schedule(intent, task.Id, task.Identifier, scheduledTime.Value);
        }

        public void Schedule(NotificationSchedulable task, DateTime? overrideDate = null)
        {
            // NotificationSchedulable alarms carry notification_id, which sends them down the
            // alarm-clock path on API 29 and above.
            Intent intent = CreateIntent(task, overrideDate);
            DateTime? scheduledTime = overrideDate.HasValue ? overrideDate.Value : task.TriggerDate;

            if (!scheduledTime.HasValue)
            {
                Logger.Info("Alarm for notification '" + task.Identifier + "' not scheduled because its schedule time is null.");
                return;
            }
            else if (scheduledTime < TimeHelper.Now)
            {
                Logger.Info("Alarm for notification '" + task.Identifier + "' not scheduled because its schedule time is in the past.");
                return;
            }

            // The Id here is the non-negative random value from ScheduleForAlertMessage when the
            // task came from there.
            Schedule(intent, task.Id, task.Identifier, scheduledTime.Value);
        }

        public void Schedule(MessageSchedulable task, DateTime? overrideDate = null)
        {
            // MessageSchedulable alarms carry message_id, which also selects the alarm-clock path
            // on API 29 and above.
            Intent intent = CreateIntent(task, overrideDate);
            DateTime? scheduledTime = overrideDate.HasValue ? overrideDate.Value : task.TriggerDate;

            if (!scheduledTime.HasValue)
            {
                Logger.Info("Notification for message '" + task.Identifier + "' not scheduled because its schedule time is null.");
                return;
            }
            else if (scheduledTime < TimeHelper.Now)
            {
                Logger.Info("Notification for message '" + task.Identifier + "' not scheduled because its schedule time is in the past.");
                return;
            }

            // The Id is the random GUID hash from ScheduleMessage, so each message has its own
            // request code.
            Schedule(intent, task.Id, task.Identifier, scheduledTime.Value);
        }

        public void Schedule(BackgroundSchedulable task, DateTime? overrideDate = null)
        {
            // Background credential tasks follow the same null and past checks before reaching
            // AlarmManager.
            Intent intent = CreateIntent(task, overrideDate);
            DateTime? scheduledTime = overrideDate.HasValue ? overrideDate.Value : task.TriggerDate;

            if (!scheduledTime.HasValue)
            {
                Logger.Info("Alarm for scheduled sync '" + task.Identifier + "' not scheduled because its schedule time is null.");
                return;
            }
            else if (scheduledTime < TimeHelper.Now)
            {
                Logger.Info("Alarm for scheduled sync '" + task.Identifier + "' not scheduled because its schedule time is in the past.");
                return;
            }

            Schedule(intent, task.Id, task.Identifier, scheduledTime.Value);
        }

        /// <summary>
        /// Schedule the alarm using the intent and times
        /// </summary>
        /// <param name="intent">Intent.</param>
        /// <param name="id">Identifier.</param>
        /// <param name="name">Name.</param>
        /// <param name="time">Time.</param>
        void Schedule(Intent intent, int id, string name, DateTime time)
        {
            // Shared by all typed overloads once the time is known to be non-null and not in the
            // past.
            Logger.Info($"..............Setting pending intent for: {id} name: {name} type: {intent?.Type}");
            // The request code passed here is the only thing that tells alarms of the same
            // receiver apart. Android matches pending intents by request code and intent target,
            // not by extras. So a second Schedule with the same id replaces the earlier alarm and,
            // with UpdateCurrent, its extras; Cancel must rebuild the same id to find it.
            PendingIntent pending = PendingIntent.GetBroadcast(Android.App.Application.Context, id, intent, PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);
            // With exact-alarm permission the alarm is set and the method returns. Without it,
            // control falls through to the dialog path below.
            if (PlatformScheduleCheck())
            {
                Logger.Info("Manager reports ScheduleExactAlarm Permission is granted");
                // Only intents with notification_id or message_id, that is NotificationSchedulable
                // and MessageSchedulable, can take the alarm-clock path. All other types, and
                // these two below API 29, use SetExactAndAllowWhileIdle.
                if (intent.HasExtra("notification_id") || intent.HasExtra("message_id"))
                {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'AlarmManager.AlarmClockInfo' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    //API 29 and up we can use alarm clock info
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                    {
                        // The same pending intent serves as the show intent in AlarmClockInfo and
                        // as the operation fired at the time; the trigger is the millisecond value
                        // from the Calendar extension.
                        AlarmManager.AlarmClockInfo alarmInfo = new AlarmManager.AlarmClockInfo(time.Calendar().TimeInMillis, pending);
                        Manager.SetAlarmClock(alarmInfo, pending);
                        Logger.Info($"Alarm scheduled SetAlarmClock(): {id}-{name} at {time}");
                        return;
                    }
#pragma warning restore CA1416
                }
                // RtcWakeup measures the trigger in wall-clock milliseconds and wakes the device,
                // and the AllowWhileIdle variant lets the alarm fire while the device is idle.
                Manager.SetExactAndAllowWhileIdle(AlarmType.RtcWakeup, time.Calendar().TimeInMillis, pending);
                Logger.Info($"Alarm scheduled SetExactAndAllowWhileIdle(): {id}-{name} at {time}");
                return;
            }

            //requests permission to schedule alarms if not enabled
            //will schedule again when user returns from enabling if they did not leave the app
            Logger.Warn("Manager reports ScheduleExactAlarm Permission is NOT granted!");

            // The dialog is posted to the UI thread and its lambda is not awaited. This method
            // continues to the check below without waiting for the user's answer. When no
            // IDialogService is resolved, no dialog appears and settings are not opened.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                var shouldNavigateToAppSettings = false;
                var dialogService = ServiceLocator.Current.Resolve<IDialogService>();
                if (dialogService != null)
                {
                    // A true result from the confirm dialog opens the exact-alarm settings page;
                    // any other result leaves the alarm unscheduled.
                    shouldNavigateToAppSettings = await dialogService.DisplayConfirmAsync(
                       "RensaZa requires 'Allow Alarms & Reminders' to be enabled to send list notifications",
                       "Alarms and Reminders!",
                       AppResources.OkButtonLabel,
                       "Continue");
                }
                if (shouldNavigateToAppSettings)
                {
                    OpenAppSettings();
                }
            });

            //if enabled for Android 12+ retry scheduled alarm
            if (PlatformScheduleCheck())
            {
                // The recursive call happens only when the check passes, so it enters the
                // permission branch above and returns; it cannot recurse again.
                Logger.Info("User enabled permission, retrying alarm schedulable...");
                Schedule(intent, id, name, time);
                return;

            }

            // When permission is still missing the alarm is dropped; nothing in this class keeps
            // it for a later retry.
            Logger.Warn("Permission is still missing! Aborting Alarm schedulable...");
        }

        protected bool PlatformScheduleCheck()
        {
            // A null manager counts as no permission, which sends Schedule to the dialog path.
            if (Manager == null)
            {
                Logger.Warn("Something has gone wrong - AlarmManager not found!");
                return false;
            }
            // CanScheduleExactAlarms exists from API 31. Earlier versions allow exact alarms
            // without this check, so the method returns true for them.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
            {

                Logger.Info($"Android 12+ detected, Checking Schedule_Exact_Alarm Access: Value ={Manager?.CanScheduleExactAlarms()}");
#pragma warning disable CA1416
                return Manager.CanScheduleExactAlarms();
#pragma warning restore CA1416
            }
            return true; //skip this on android pre 12
        }

        /// <summary>
        /// Opens the application settings on the device so that the user can grant us permissions
        /// </summary>
        public void OpenAppSettings()
        {
            // Opens the system page where the user allows exact alarms, scoped to this package by
            // the package: URI. NewTask is needed because the activity starts from the application
            // context, not from an Activity.
            Intent intent = new Intent("android.settings.REQUEST_SCHEDULE_EXACT_ALARM");
            intent.AddFlags(ActivityFlags.NewTask);
            Android.Net.Uri uri = Android.Net.Uri.Parse("package:" + Android.App.Application.Context.ApplicationInfo.PackageName);
            intent.SetData(uri);
            Android.App.Application.Context.StartActivity(intent);
        }

        /// <summary>
        /// Opens the application settings on the device so that the user can grant us camera permissions.
        /// </summary>
        public void OpenAppSettingsCamera()
        {
            // Same launch pattern, but opens this app's general details page, where camera
            // permission can be granted.
            Intent intent = new Intent("android.settings.APPLICATION_DETAILS_SETTINGS");
            intent.AddFlags(ActivityFlags.NewTask);
            Android.Net.Uri uri = Android.Net.Uri.Parse("package:" + Android.App.Application.Context.ApplicationInfo.PackageName);
            intent.SetData(uri);
            Android.App.Application.Context.StartActivity(intent);
        }

        /// <summary>
        /// Pushes a log content.
        /// </summary>
        /// <param name="scheduledTime"></param>
        public void ScheduleLogPush(DateTime scheduledTime)
        {
            var task = new ScheduledLogSync();
            // The request code comes from the clock time alone. For 14:30 it is (14*100+30)*-1 =
            // -1430, so values run from 0 at midnight down to -2359. The date is ignored, so
            // scheduling again for the same hour and minute reuses the code and replaces the
            // earlier alarm.
            int identifier = (scheduledTime.Hour * 100 + scheduledTime.Minute) * -1;
            task.Id = identifier;
            task.TriggerDate = scheduledTime;

            Schedule(task);
        }

        /// <summary>
        /// Cancels pushing log content.
        /// </summary>
        /// <param name="scheduledTime"></param>
        public void CancelLogPush(DateTime scheduledTime)
        {
            var task = new ScheduledLogSync();
            // Must repeat ScheduleLogPush's formula exactly; any other number cancels nothing,
            // because the request code is what locates the alarm.
            int identifier = (scheduledTime.Hour * 100 + scheduledTime.Minute) * -1;
            task.Id = identifier;
            task.TriggerDate = scheduledTime;
            Cancel(task);
        }

        /// <summary>
        /// Schedule the organization data sync.
        /// </summary>
        /// <param name="scheduledTime"></param>
        public void ScheduleSync(DateTime scheduledTime)
        {
            var task = new ScheduledSync();
            // Same clock-based code as log pushes: 09:05 gives (9*100+5)*-1 = -905, rebuilt
            // identically by CancelSync.
            int identifier = (scheduledTime.Hour * 100 + scheduledTime.Minute) * -1;
            task.Id = identifier;
            task.TriggerDate = scheduledTime;

            Schedule(task);
        }

        /// <summary>
        /// Schedules the background credential update.
        /// </summary>
        /// <param name="systemNotification">System notification.</param>
        /// <param name="toSchedule">Time to schedule.</param>
        public void ScheduleCredentialUpdate(Message systemNotification, DateTime? toSchedule = null)
        {
            if (systemNotification == null || systemNotification.Data == null)
            {
                Logger.Error("Unable to schedule credential update with a null message or null message data.");
                return;
            }

            string inviteCode = null;
            string accountName = null;
            string refreshToken = null;
            string authToken = null;

            // Credentials count as present when both InviteCode and AccountName exist, or else
            // both AuthToken and RefreshToken. The || short-circuits, so when the first pair is
            // found the token lookups never run, and authToken and refreshToken stay null even if
            // the message has them. A message with, say, InviteCode and AuthToken but neither
            // partner is rejected.
            var credentialsAvailable = (systemNotification.Data.TryGetValue("InviteCode", out inviteCode) && systemNotification.Data.TryGetValue("AccountName", out accountName))
                || (systemNotification.Data.TryGetValue("AuthToken", out authToken) && systemNotification.Data.TryGetValue("RefreshToken", out refreshToken));
            if (!credentialsAvailable)
            {
                Logger.Error("Unable to schedule credential update with a null invite code or tokens");
                return;
            }
            // AccountName is looked up again because the first lookup may not have run. A
            // non-empty name is saved to settings, with a new SettingsService used if none is
            // registered.
            systemNotification.Data.TryGetValue("AccountName", out accountName);
            if (!string.IsNullOrEmpty(accountName))
            {
                Logger.Info("AccountName found on Message: " + accountName);
                var _settingsService = ServiceLocator.Current.Resolve<ISettingsService>() ?? new SettingsService();

                _settingsService?.AddOrUpdate("AccountName", accountName, string.Empty);

            }

            var task = new BackgroundSchedulable();
            // Without an explicit time, the update fires five seconds from now by local
            // DateTime.Now.
            var dt = DateTime.Now;
            dt = dt.AddSeconds(5);

            var dateToUse = toSchedule.HasValue ? toSchedule.Value : dt;

            // The hour factor here is 110: 14:30 gives (14*110+30)*-1 = -1570, and the range is 0
            // to -2589. The code depends only on hour and minute, so a second update in the same
            // minute replaces the first.
            int identifier = (dateToUse.Hour * 110 + dateToUse.Minute) * -1;
            task.Id = identifier;
            task.TriggerDate = dateToUse;
            task.Title = systemNotification.Title;
            task.Body = systemNotification.Body;
            task.InviteCode = inviteCode;
            task.AccountName = accountName;
            task.RefreshToken = refreshToken;
            task.AuthToken = authToken;

            Schedule(task);
        }

        /// <summary>
        /// Cancel organization data sync.
        /// </summary>
        /// <param name="scheduledTime"></param>
        public void CancelSync(DateTime scheduledTime)
        {
            var task = new ScheduledSync();
            // Must mirror ScheduleSync's formula for the alarm to be found.
            int identifier = (scheduledTime.Hour * 100 + scheduledTime.Minute) * -1;
            task.Id = identifier;
            task.TriggerDate = scheduledTime;
            Cancel(task);
        }

        /// <summary>
        /// Cancel the specified schedulable.
        /// </summary>
        /// <param name="schedulable">Schedulable.</param>
        public void Cancel(ISchedulable schedulable)
        {
            // Schedulables not flagged IsSchedulable are ignored, with nothing logged.
            if (!schedulable.IsSchedulable)
            {
                return;
            }
            // The intent is rebuilt only to match the scheduled one; its extras and the trigger
            // time do not affect matching. CreateIntent uses TriggerDate when no override is
            // given.
            var intent = CreateIntent(schedulable, null);
            // TimedLog ids get the same offset as in Schedule(TimedLogTask), and the other types
            // use Id as is; a mismatch here would build a different request code and leave the
            // alarm in place.
            int id = schedulable.Id;
            if (schedulable.Type == "TimedLog")
            {
                id = id + _timedLogIdBuffer;
            }

            // The pending intent obtained for this request code and receiver is what
            // AlarmManager.Cancel removes; the log line reports TriggerDate, not the time actually
            // scheduled.
            var pending = PendingIntent.GetBroadcast(Android.App.Application.Context, id, intent, PendingIntentFlags.Immutable);

            if (pending != null)
            {
                Manager.Cancel(pending);
                Logger.Info($"Alarm canceled: {id}-{schedulable.Title} at {schedulable.TriggerDate}");
            }
        }

        public void CancelAll()
        {
            
        }

        /// <summary>
        /// Create an Intent to Fire to Start the alarm.
        /// </summary>
        /// <returns>The intent.</returns>
        /// <param name="listId">List identifier.</param>
        /// <param name="listName">List name.</param>
        /// <param name="alarmId">Alarm identifier.</param>
        /// <param name="time">Time.</param>
        private Intent CreateChecklistIntent(int listId, string listName, int alarmId, DateTime time)
        {
            // Builds a checklist intent from separate values instead of a schedulable; here
            // alarm_id is stored as an int, and no notification tag is added.
            var intent = new Intent(Android.App.Application.Context, typeof(AlarmBroadcastReceiver));
            intent.PutExtra("alarm_id", alarmId);
            intent.PutExtra("list_id", listId);
            intent.PutExtra("list_name", listName);
            intent.PutExtra("alarm_hour", time.Hour.ToString());
            intent.PutExtra("alarm_minutes", time.Minute.ToString());
            return intent;
        }

        /// <summary>
        /// Logs all pending.
        /// </summary>
        public void LogAllPending()
        {
        }

        /// <summary>
        /// List the observers.
        /// </summary>
        public void ListObservers()
        {
            // Each entry is a topic paired with its inner dictionary, so the log shows the topic
            // and the dictionary's type name rather than the individual observers.
            if (Observers.Count > 0)
            {
                foreach(var observer in Observers)
                {
                    Logger.Info(observer.ToString());
                }
                
            }
        }

        /// <summary>
        /// Unsubscribe all observers of the specified topic.
        /// </summary>
        /// <param name="topic">Topic.</param>
        public void Unsubscribe(string topic)
        {
            IDictionary<string, IObserver<Message>> observersForTopic;
            if (Observers.TryGetValue(topic, out observersForTopic))
            {
                IList<string> removedIds = new List<string>();

                foreach (KeyValuePair<string, IObserver<Message>> kvp in observersForTopic)
                {
                    // Each observer is completed before the topic's dictionary is emptied. The
                    // topic key stays in Observers with an empty dictionary, and later Subscribe
                    // calls reuse it. An unknown topic does nothing.
                    kvp.Value.OnCompleted();
                    removedIds.Add(kvp.Key);
                }
                int beforeSize = Observers[topic].Count;
                Observers[topic].Clear();

                int afterSize = Observers[topic].Count;

                Logger.Info($"Removing Observer(s) from Dictionary. Topic: {topic}, Before: {beforeSize}, After: {afterSize}");
            }
        }

        /// <summary>
        /// Unsubscribe the specified observer from the topic.
        /// </summary>
        /// <param name="topic">Topic.</param>
        /// <param name="id">Identifier.</param>
        public void Unsubscribe(string topic, string id)
        {
            IDictionary<string, IObserver<Message>> observersForTopic;
            if (Observers.TryGetValue(topic, out observersForTopic))
            {
                // OnCompleted is called only for an id that is present. The Remove below runs
                // regardless and leaves the count unchanged when the id is absent.
                if (id != null)
                {
                    if (observersForTopic.ContainsKey(id))
                    {
                        Observers[topic][id].OnCompleted();
                    }
                }

                int beforeSize = Observers[topic].Count;
                Observers[topic].Remove(id);

                int afterSize = Observers[topic].Count;

                Logger.Info($"Removing Observer(s) from Dictionary. Topic: {topic}, Id: {id}, Before: {beforeSize}, After: {afterSize}");
            }
        }

        /// <summary>
        /// Subscribe the specified observer and topic.
        /// </summary>
        /// <param name="observer">Observer.</param>
        /// <param name="topic">Topic.</param>
        public string Subscribe(IObserver<Message> observer, string topic, string id)
        {
            // A null, empty or whitespace topic is refused with null, which callers must treat as
            // no subscription.
            if (string.IsNullOrWhiteSpace(topic))
            {
                Logger.Error("Unable to Subscribe to NotificationService with a null or empty topic.");
                return null;
            }

            if (!Observers.ContainsKey(topic))
            {
                Observers.Add(topic, new Dictionary<string, IObserver<Message>>());
            }

            IDictionary<string, IObserver<Message>> observersForTopic;
            // Every subscription gets a new GUID key. It is returned, and the caller passes it
            // back as id to replace or unsubscribe this observer.
            var key = Guid.NewGuid().ToString();
            if (Observers.TryGetValue(topic, out observersForTopic))
            {
                if (id != null)
                {
                    // Passing an existing id replaces that observer: the old one is completed and
                    // removed, and the new observer is stored under the new key, not under the old
                    // id.
                    if (observersForTopic.ContainsKey(id))
                    {
                        Observers[topic][id].OnCompleted();
                        Observers[topic].Remove(id);
                        Observers[topic].Add(key, observer);
                        return key;
                    }
                }
                Observers[topic].Add(key, observer);
                // After each new subscription, every topic and key across all topics is logged.
                foreach (var kvp in Observers)
                {
                    foreach (var observerOnTopic in Observers[kvp.Key])
                    {
                        Logger.Info($"*********************************** OBSERVERS: {kvp.Key} {observerOnTopic.Key}");
                    }
                }
                return key;
            }

            return null;
        }

        /// <summary>
        /// Schedules a push notification.
        /// </summary>
        /// <param name="message">Message.</param>
        public void ScheduleMessage(Message message, DateTime? toSchedule = null)
        {
            if ((message == null) || (string.IsNullOrEmpty(message.Title)) || (string.IsNullOrEmpty(message.Body)))
            {
                Logger.Error("Unable to schedule notification null message or null message data.");
                return;
            }
            string messageId = "unknown";
            // With null Data the id stays "unknown"; CreateIntent adds the external id only when
            // it parses as an int, so "unknown" adds no extra.
            message.Data?.TryGetValue("id", out messageId);

            var task = new MessageSchedulable();
            // Default trigger is one minute from now.
            var dt = DateTime.Now;
            dt = dt.AddMinutes(1);
            var dateToUse = toSchedule.HasValue ? toSchedule.Value : dt;

            // Each message gets a random id, so messages scheduled for the same time do not
            // replace each other.
            int identifier = Guid.NewGuid().GetHashCode();
            task.Id = identifier;
            task.TriggerDate = dateToUse;
            task.Title = message.Title;
            // The body is run through ParseHtml before scheduling, while the title is kept as
            // received.
            string msgBody = message.Body.ParseHtml();
            task.Body = msgBody;
            task.ExternalMessageId = messageId;

            Schedule(task);

        }
        /// <summary>
        /// The work runs synchronously. Because the method is async, an exception from
        /// ScheduleForAlertMessage surfaces through the returned task, not at the call.
        /// </summary>
        public async Task<int> ScheduleSensorAlert(Message message, DateTime? toSchedule = null)
        {
            return  ScheduleForAlertMessage(message, toSchedule);
        }

        int ScheduleForAlertMessage(Message message, DateTime? toSchedule = null)
        {
            // Unlike ScheduleMessage, invalid input throws. ScheduleNotification catches and logs
            // it, while ScheduleSensorAlert passes it on through its task.
            if ((message == null) || (string.IsNullOrEmpty(message.Title)) || (string.IsNullOrEmpty(message.Body)))
            {
                throw new Exception("Unable to schedule notification null message or null message data.");
            }

            var task = new NotificationSchedulable();
            var dt = DateTime.Now;
            // Default trigger is two minutes from now.
            dt = dt.AddMinutes(2);
            var dateToUse = toSchedule.HasValue ? toSchedule.Value : dt;

            // Unlike the other ids, this one is a random non-negative value. The value is also
            // returned to the caller.
            int identifier = Guid.NewGuid().GetHashCode() & int.MaxValue;
            // Masking with int.MaxValue clears the sign bit: a hash of -5 becomes 2147483643.
            task.Id = identifier;
            task.TriggerDate = dateToUse;
            task.Title = message.Title;
            task.Body = message.Body;
            task.ProductType = "alert";

            string alertId = null;
            // message.Data is dereferenced without a null check here, so a message without Data
            // throws at this line.
            message.Data.TryGetValue("alert_id", out alertId);
            task.AlertId = alertId;

            Logger.Warn($"Scheduling For Alert Message Id: {identifier} - Title: {message.Title} - Body: {message.Body} - AlertID: {alertId}");

            Schedule(task);
            // The id is returned even when Schedule dropped the alarm for a null or past time.
            return identifier;
        }

        public void ScheduleNotification(Message message, DateTime? toSchedule = null)
        {
            try
            {
                // Routing order matters. Any AuthToken or InviteCode key sends the message to the
                // credential path even if response_required is also set. Otherwise
                // response_required picks a user message, and everything else becomes an alert. A
                // null Data makes ContainsKey throw, which the catch logs.
                if (message.Data.ContainsKey("AuthToken") || message.Data.ContainsKey("InviteCode"))
                {
                    Logger.Warn("Message contains AuthToken, scheduling credential update...");
                    this.ScheduleCredentialUpdate(message, toSchedule);
                }
                else if (message.Data.ContainsKey("response_required"))
                {
                    this.ScheduleMessage(message, toSchedule);
                }
                else
                {
                    this.ScheduleForAlertMessage(message, toSchedule); //done it this way to allow to await Scheduling of alert messages and return the ID
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so SendNotification still notifies observers
                // after a failed schedule.
                Logger.Error(ex.Message);
            }
        }

        public void SendNotification(Message message)
        {
            if (message == null || message.Topic == null)
            {
                Logger.Error("Unable to send message with a null or empty topic.");
                return;
            }
            // Scheduling happens before observers are told; when the topic has no observers, only
            // the schedule happens.
            this.ScheduleNotification(message);

            IDictionary<string, IObserver<Message>> observersForTopic;
            if (Observers.TryGetValue(message.Topic, out observersForTopic))
            {
                foreach (var kvp in observersForTopic.Values)
                {
                    // Observers are called in enumeration order on the caller's thread, and an
                    // observer that throws stops the loop for the rest.
                    kvp.OnNext(message);
                }
            }
        }

        public void ShowNotification(Message message)
        {
            // Both services are resolved at call time and the display is delegated; nothing is
            // scheduled here.
            var _pushNotificationMessagingService = ServiceLocator.Current.Resolve<IPushNotificationMessagingService>();
            var _settingsService = ServiceLocator.Current.Resolve<ISettingsService>();

            _pushNotificationMessagingService.ShowNotification(message, _settingsService);
        }

        public void CreateNotificationChannels(bool force = false)
        {
            //OREO or higher
            if (!(Build.VERSION.SdkInt < BuildVersionCodes.O))
            {
                // Runs only on API 26 and later, where notification channels exist; older versions
                // do nothing here.
                var _appSettingsService = ServiceLocator.Current.Settings;
                bool useLoudAlarms = _appSettingsService.GetBool("UseLoudAlarms", false);
                bool useDefaultAlarms = _appSettingsService.GetBool("UseDefaultAlarms", false);

                var packageName = Android.App.Application.Context.PackageName;
                PackageInfo info = Android.App.Application.Context.PackageManager.
                   GetPackageInfo(packageName, 0);
                // DeviceInfo.Version is the OS version. Joined with the security patch it forms a
                // key such as 13_0_<patch>, so both an OS update and a new patch level count as a
                // change.
                var xamarinVersion = DeviceInfo.Version;
                var appCode = info.VersionCode.ToString();
                var androidSecVer = Build.VERSION.SecurityPatch;
                var resetNotifcationChannels = false || force;
                // Dots become underscores and the version code is appended: name 2.4.1 with code
                // 57 gives 2_4_1_57.
                var appVersion = info.VersionName.Replace(".", "_");
                var appVersionCode = info.VersionCode.ToString();
                var appVersionWithBranchId = appVersion + "_" + appVersionCode;
                //get version without 'a/b/c.e' change - 0 for os or app version 
                var curDeviceVersion = $"{xamarinVersion.Major}_{xamarinVersion.Minor}_{androidSecVer}";
                //timestamp
                DateTime currentTime = DateTime.Now;
                // Minute-resolution stamp, used as the new channel suffix whenever channels are
                // reset.
                string timeStamp = $"{currentTime:yyyy_MM_dd_HH_mm}";

                var appVersionSettings = _appSettingsService.GetString("ApplicationVersion", null);
                var deviceVersionSettings = _appSettingsService.GetString("AndroidVersion", null);
                var channelSettings = _appSettingsService.GetString("NotificationChannelSuffix", null);

                // Channels reset when either stored key differs from the current one or force is
                // set. On first run both stored values are null, so the reset always happens.
                resetNotifcationChannels = ((deviceVersionSettings != curDeviceVersion || appVersionSettings != appVersionWithBranchId) || force);

                //update settings versions
                _appSettingsService.AddOrUpdate("ApplicationVersion", appVersionWithBranchId, null);
                _appSettingsService.AddOrUpdate("AndroidVersion", curDeviceVersion, null);

                //generate or re-use suffix
                var channelSuffix = channelSettings;
                // A reset always takes the new stamp; otherwise the stored suffix is reused, and a
                // stamp is made only when none was stored.
                if (resetNotifcationChannels || string.IsNullOrEmpty(channelSuffix))
                {
                    channelSuffix = timeStamp;
                }

                //update channel suffix
                _appSettingsService.AddOrUpdate("NotificationChannelSuffix", channelSuffix, null);

                //Setup to recreate channels
                Logger.Info($"Call to CreateNotificationChannels - Deleting old channel: {resetNotifcationChannels}, current app version: {appVersionWithBranchId}, platform version: {curDeviceVersion} compared to settings app version: {appVersionSettings}, settings os version: {deviceVersionSettings}");

                //custom alarm sounds
                Android.Net.Uri alarmUri = Android.Net.Uri.Parse("android.resource://" + packageName + "/" + AlarmResource);
                // Each sound's URI is also saved to settings under its own key, built from
                // AppInfo.PackageName.
                _appSettingsService.AddOrUpdate("DefaultAlarmUri", $"android.resource://{AppInfo.PackageName}/{AlarmResource}", string.Empty);
                Logger.Info("custom CM default sound uri [alarmUri]: " + alarmUri.ToString());

                // All five channels derive their ids this way. On reset, the old id is the base
                // name when no suffix was stored, or base plus the stored suffix, and the new id
                // is base plus the new stamp. Without a reset nothing is deleted and base plus the
                // stored suffix is created again. Stored suffix S and stamp T give delete
                // application_notification_S, create application_notification_T.
                var deleteChannelId = resetNotifcationChannels ? string.IsNullOrEmpty(channelSettings) ? "application_notification" : "application_notification_" + channelSettings : null;
                var updatedChannelId = resetNotifcationChannels ? "application_notification_" + timeStamp : "application_notification_" + channelSettings;

                CreateNotificationChannel(updatedChannelId, "RensaZa", Android.App.NotificationImportance.Max, alarmUri, deleteChannelId);

                //additional custom sounds
                Android.Net.Uri alarmUriLoud = Android.Net.Uri.Parse("android.resource://" + packageName + "/" + LoudAlarmResource);
                _appSettingsService.AddOrUpdate("LoudAlarmUri", $"android.resource://{AppInfo.PackageName}/{LoudAlarmResource}", string.Empty);
                Logger.Info("custom CM loud sound uri [loudAlarmUri]: " + alarmUriLoud.ToString());

                var deleteChannelIdLoud = resetNotifcationChannels ? string.IsNullOrEmpty(channelSettings) ? "application_notification_loud" : "application_notification_loud_" + channelSettings : null;
                var updatedChannelIdLoud = resetNotifcationChannels ? "application_notification_loud_" + timeStamp : "application_notification_loud_" + channelSettings;

                CreateNotificationChannel(updatedChannelIdLoud, "RensaZaLoud", Android.App.NotificationImportance.Max, alarmUriLoud, deleteChannelIdLoud);

                //default OS notification sound:
                Android.Net.Uri defaultAlarmSystem = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                // The system's default notification sound is used for this channel, so its URI
                // depends on device settings rather than a bundled resource.
                _appSettingsService.AddOrUpdate("DefaultSystemAlarmUri", defaultAlarmSystem.ToString(), string.Empty);
                Logger.Info("default OS sound uri [defaultAlarm]: " + defaultAlarmSystem.ToString());

                var deleteChannelIdDefault = resetNotifcationChannels ? string.IsNullOrEmpty(channelSettings) ? "application_default_notification" : "application_default_notification_" + channelSettings : null;
                var updatedChannelIdDefault = resetNotifcationChannels ? "application_default_notification_" + timeStamp : "application_default_notification_" + channelSettings;

                CreateNotificationChannel(updatedChannelIdDefault, "RensaZaDefault", Android.App.NotificationImportance.Max, defaultAlarmSystem, deleteChannelIdDefault);

                //custom peaceful banjo alarm sounds
                Android.Net.Uri alarmUriRain = Android.Net.Uri.Parse("android.resource://" + packageName + "/" + PeacefulBanjoResource);
                _appSettingsService.AddOrUpdate("RingtoneRainUri", $"android.resource://{AppInfo.PackageName}/{PeacefulBanjoResource}", string.Empty);
                Logger.Info("default OS sound uri [rainAlarmUri]: " + alarmUriRain.ToString());

                var deleteChannelIdRain = resetNotifcationChannels ? string.IsNullOrEmpty(channelSettings) ? "application_peaceful_banjo" : "application_peaceful_banjo_" + channelSettings : null;
                var updatedChannelIdRain = resetNotifcationChannels ? "application_peaceful_banjo_" + timeStamp : "application_peaceful_banjo_" + channelSettings;

                CreateNotificationChannel(updatedChannelIdRain, "RensaZaPeacefulBanjo", Android.App.NotificationImportance.Max, alarmUriRain, deleteChannelIdRain);

                //custom default sensor request (monitor) sound
                Android.Net.Uri alarmUriSensor = Android.Net.Uri.Parse("android.resource://" + packageName + "/" + SensorAlertResource);
                _appSettingsService.AddOrUpdate("SensorDefaultUri", $"android.resource://{AppInfo.PackageName}/{SensorAlertResource}", string.Empty);
                Logger.Info("default OS sound uri [sensorDefaultUri]: " + alarmUriSensor.ToString());

                var deleteChannelIdSensor = resetNotifcationChannels ? string.IsNullOrEmpty(channelSettings) ? "application_sensor_default" : "application_sensor_default_" + channelSettings : null;
                var updatedChannelIdSensor = resetNotifcationChannels ? "application_sensor_default_" + timeStamp : "application_sensor_default_" + channelSettings;

                // This channel's display name equals its base id.
                CreateNotificationChannel(updatedChannelIdSensor, "application_sensor_default", Android.App.NotificationImportance.Max, alarmUriSensor, deleteChannelIdSensor);

            }
        }

        public bool IsUsingNotificationChannels()
        {
            // The comparison is strictly above P, so this returns true only from API 29, while
            // CreateNotificationChannels creates channels from API 26.
            return Build.VERSION.SdkInt > BuildVersionCodes.P;
        }

        private static void CreateNotificationChannel(string channelId, string name, Android.App.NotificationImportance importance, Android.Net.Uri alarmUri, string oldChannelId = null)
        {
            // Android fixes a channel's sound and most behavior once it is created. Creating an
            // existing id again changes only its name and description, so a sound change needs a
            // new channel id.
            Android.App.NotificationChannel channel =
                new Android.App.NotificationChannel(channelId, name, importance)
                    { Description = "Rensaza Notifications" };

            Android.Net.Uri alarm = alarmUri;
            // Alarm usage plays the channel sound on the alarm audio stream rather than the
            // notification stream.
            AudioAttributes attributes = new AudioAttributes.Builder()
                .SetUsage(AudioUsageKind.Alarm)
                .SetContentType(AudioContentType.Music)
                .Build();

            channel.EnableLights(true);
            channel.EnableVibration(true);
            channel.SetSound(alarm, attributes);
            channel.SetBypassDnd(true);

            NotificationManager manager = (NotificationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NotificationService);

            try
            {
                // Only the delete is inside the try, so a failed delete is logged and the new
                // channel is still created; a failure in CreateNotificationChannel itself
                // propagates to the caller.
                if (!String.IsNullOrEmpty(oldChannelId))
                {
                    //delete the current 'old channel' if it exists
                    Logger.Info("Deleting old channel: " + oldChannelId);
                    manager.DeleteNotificationChannel(oldChannelId);
                }

            }
            catch (Exception exception)
            {
                Logger.Error(exception.Message);
            }
            Logger.Info($"Creating new channel: {channel}");
            manager.CreateNotificationChannel(channel);
        }
    }
}
