/*
 * Handles taps and dismissals on app notifications delivered by an in-app broadcast. OnReceive
 * first resolves or builds the services it needs into fields, then HandleNotification reads the
 * intent extras, cancels the shown notification and, for a snooze, reschedules the item five
 * minutes later. Initialize contains no await, so despite being async void it runs to completion
 * before HandleNotification reads the fields it sets. A checklist, a timed log task or an external
 * message can be snoozed, checked in that order.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using AlnoVio.Core;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Droid.BackgroundTasks;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Droid.Services;
using Xamarin.Forms;
using Message = AlnoVio.Core.Models.PushNotification.Message;
using AlnoVio.Logging;
using Autofac;
using AlnoVio.Core.Helpers;

namespace AlnoVio.Cross.Droid.Alarm
{
    /// <summary>
    /// Not exported, so only broadcasts from this app reach it, using the custom action below.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new[] { "com.rensaza.alnovio.NotificationBroadcastReceiver" })]
    public class NotificationBroadcastReceiver : BroadcastReceiver
    {
        // These fields are filled by Initialize on each broadcast and read by HandleNotification.
        private ISettingsService settingsService;
        private INotificationService notificationService;
        private IApiDataService dataService;
        private IChecklistService checklistService;
        private ITimedLogService timedLogService;
        private ITimeService timeService;
        private ICustomerTaskResponseService customerTaskResponseService;
        public override void OnReceive(Context context, Intent intent)
        {
            bool isAppRunning = true;
            isAppRunning = Xamarin.Forms.Application.Current != null; //if the app is running, let's use it's DI container to resolve dependencies

            Initialize(isAppRunning);

            HandleNotification(settingsService, context, intent);
        }

        // Resolves services from the running app's container, or otherwise builds the same
        // services as a standalone graph. The manual branch constructs them in dependency order,
        // starting with settings and the data service.
        private async void Initialize(bool isAppRunning)
        {
            Logger.Info($"NotificationBroadcastReceiver Application is in the background.");
            var packageInfo = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, default(PackageInfoFlags));
            Logger.Info($"Alarm - Starting App Version Check {packageInfo.VersionName} ({packageInfo.VersionCode})");


            if (isAppRunning)
            {
                Logger.Info($"NotificationBroadcastReceiver - App is running - resolving dependencies from app's dependency container...");
                settingsService = ServiceLocator.Current.Settings;
                notificationService = ServiceLocator.Current.Resolve<INotificationService>();
                dataService = ServiceLocator.Current.Resolve<IApiDataService>();
                checklistService = ServiceLocator.Current.Resolve<IChecklistService>();
                timedLogService = ServiceLocator.Current.Resolve<ITimedLogService>();
                customerTaskResponseService = ServiceLocator.Current.Resolve<ICustomerTaskResponseService>();
            }
            else
            {
                Logger.Info($"NotificationBroadcastReceiver - App is NOT running - instantiating new dependencies...");
                settingsService = new SettingsService();

                var deviceInfoService = new DeviceInfoService(settingsService);
                var database = new Core.Data.SqliteRensaZaDatabase();

                var fileSystemService = new FileSystemService(PCLStorage.FileSystem.Current);
                var dataCache = new ApiDataCache(fileSystemService);
                dataService = new ApiDataService(new ApiClient(), deviceInfoService, fileSystemService, dataCache, settingsService, database);

                var systemTimeService = new AndroidSystemTimeService();
                timeService = new TimeService(systemTimeService, settingsService);

                var localizationService = new Services.LocalizationService(database, settingsService);
                notificationService = new NotificationService();
                var colorPicker = new Controls.ColorPicker();
                var dialogService = new Core.Services.DialogService(colorPicker);
                // The localization service, dialog service and colour picker are locals used only
                // to construct the checklist service.
                checklistService = new ChecklistService(dataService, database, fileSystemService, notificationService, timeService, localizationService, settingsService, dialogService);
                timedLogService = new TimedLogService(dataService, database, timeService, notificationService, settingsService);
                customerTaskResponseService = new CustomerTaskResponseService(dataService, database, timeService, notificationService, settingsService, fileSystemService);
            }

        }

        // Each integer extra defaults to 0 and any value above 0 counts as set, so an absent extra
        // reads as off.
        private void HandleNotification(ISettingsService settingsService, Context context, Intent intent)
        {

            var checklistId = intent?.GetIntExtra("list_id", 0) ?? 0;
            var timedLogTaskId = intent?.GetIntExtra("timed_log_task_id", 0) ?? 0;
            var snoozeInteraction = intent?.GetIntExtra("notification_snooze", 0) ?? 0;
            var StackId = intent?.GetIntExtra("notification_group_id", 0) ?? 0;
            var DismissNotification = intent?.GetIntExtra("notification_delete", 0) ?? 0;
            var CancelNotification = intent?.GetIntExtra("notification_cancel", 0) ?? 0;
            var externalMessageId = intent?.GetIntExtra("message_exteranl_id", 0) ?? 0;

            var title = intent?.GetStringExtra("notification_title");
            var message = intent?.GetStringExtra("notification_body");
            var notificationTag = intent?.GetStringExtra("notification_tag"); // this is unique to specific notifications


            // For a timed log task the product type is appended to the title, which is used only
            // in the log lines below. Title Temp check with product Fridge becomes Temp check:
            // Fridge, and a missing product type leaves a trailing colon and space.
            if(timedLogTaskId > 0)
            {
                var productType = intent?.GetStringExtra("timed_log_product_type") ?? "";
                title = title + ": " + productType;
            }

            //cancel notification
            var _notificationManager = (Android.App.NotificationManager)context.GetSystemService(Android.Content.Context.NotificationService);

            
            Logger.Info($"NotificationBroadcastReceiver.HandleNotification () notification: {StackId}, tag: {notificationTag}");
            //dismiss interaction
            if (DismissNotification > 0)
            {
                // A dismissal ends handling here, so no snooze follows; the notification is
                // cancelled only when the cancel extra is also set.
                Logger.Info($"************************************** User dismissed notification for id: {StackId}, tag: {notificationTag}, title: {title}, message: {message}");
                if (CancelNotification > 0)
                {
                    _notificationManager.Cancel(notificationTag, StackId);
                }
                return;
            }
            else
            {
                // otherwise, all other interactions (snooze, primary action, secondary action)
                if (!string.IsNullOrEmpty(notificationTag))
                {
                    // Any other interaction removes the notification when it carries a tag;
                    // untagged notifications are not cancelled here.
                    Logger.Info($"PerformActionOnNewIntent() canceling notification: {StackId}, tag: {notificationTag}, title: {title}, message: {message}");
                    _notificationManager.Cancel(notificationTag, StackId);
                }


            }
            Logger.Info($"*********************************************** snooze interaction: {snoozeInteraction}, title: {title}, message: {message}");

            //snooze interaction
            if (snoozeInteraction > 0)
            {
                // A snooze needs at least one id above 0. The checklist id takes precedence, then
                // the timed log task, then the external message.
                if (checklistId > 0 || timedLogTaskId > 0 || externalMessageId > 0)
                {
                    ISchedulable schedulableObj = null;
                    // The new time is five minutes after TimeHelper.Now, so 09:58 becomes 10:03.
                    DateTime snoozeDate = TimeHelper.Now.AddMinutes(5);

                    if(checklistId > 0)
                    {
                        schedulableObj = checklistService.GetChecklist(checklistId);
                    } 
                    else if(timedLogTaskId > 0)
                    {
                        schedulableObj = timedLogService.GetTimedLogTask(timedLogTaskId);
                    }
                    else if(externalMessageId > 0)
                    {
                        // An external message is rebuilt from the intent, with its id stored under
                        // the key id in Data, and scheduled directly. Returning here skips the
                        // null check below, which applies only to looked-up items.
                        Message newMessage = new Message();
                        IDictionary<string, string> messageData = new System.Collections.Generic.Dictionary<string, string>();
                        var messageBody = intent?.GetStringExtra("notification_body");
                        var messageTitle = intent?.GetStringExtra("notification_title");
                        messageData.Add("id", externalMessageId.ToString());
                        newMessage.Data = messageData;
                        newMessage.Body = messageBody;
                        newMessage.Title = messageTitle;

                        notificationService.ScheduleMessage(newMessage, snoozeDate);
                        return;
                    }

                    // A lookup can return null; in that case nothing is scheduled and the failure
                    // is only logged.
                    if (schedulableObj != null)
                    {
                        Logger.Info($"Scheduling ID {schedulableObj.Id} for {snoozeDate}");
                        notificationService.Schedule(schedulableObj, snoozeDate); // snoozing for 5 minutes
                    }
                    else
                    {
                        Logger.Info($"Snooze failed for checklist ID {checklistId}");
                    }
                }
            }
        }
    }
}
