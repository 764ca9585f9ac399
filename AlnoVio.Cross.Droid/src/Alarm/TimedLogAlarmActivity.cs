/*
 * Timed-log variant of the alarm screen: it reads the task ID, name and product type from its
 * intent and lets the alarm fire only for an existing task. The task must still be within one hour
 * after its trigger time and must have no temperature recorded. The ID -1 is a test alarm that
 * always fires without a lookup.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Logging;
using Application = Android.App.Application;

namespace AlnoVio.Cross.Droid.Alarm
{
    /// <summary>
    /// SingleInstance and NoHistory keep the alarm in its own task and out of history; Exported =
    /// false keeps it launchable only from within the app.
    /// </summary>
    [Activity(Label = "RensaZa Alert", LaunchMode = LaunchMode.SingleInstance, ParentActivity = typeof(MainActivity), Theme = "@style/MainTheme", NoHistory = true, Exported = false)]
    public class TimedLogAlarmActivity : AlarmActivityBase
    {
        /// <summary>
        /// Test alarm ID: it bypasses the task lookup and is left out of the start intent.
        /// </summary>
        private const int TestLogId = -1;

        private int _taskId;

        protected override string IconKey => "alarm";

        protected override string StartButtonText => AppResources.AlertStart;

        protected override string CancelButtonText => AppResources.AlertCancel;

        protected override string SnoozeButtonText => AppResources.AlertSnooze;

        protected override void StartOnResume()
        {
            base.StartOnResume();

            // A missing "timed_log_task_id" extra reads as 0, which ShouldAlertFire rejects.
            _taskId = Intent.GetIntExtra("timed_log_task_id", 0);
            Logger.Info("Starting alarm for timed log with ID " + _taskId);
        }

        protected override void FinishOnResume()
        {
            base.FinishOnResume();
            try
            {
                // Set the alert message.
                var alertMessage = FindViewById<TextView>(Resource.Id.alert_text);
                var timedLogName = Intent.GetStringExtra("timed_log_name");
                // A missing product type is replaced with a fixed English fallback so the message
                // template always receives a value.
                var productType = Intent.GetStringExtra("timed_log_product_type") ?? "Product Type Unknown";
                // The label and name are joined with a line break and passed as the first format
                // argument, with the product type as the second.
                alertMessage.Text = string.Format(AppResources.TimedLogDueAlertMessage, AppResources.TimedLogTimedLogLabel + ":\n" + timedLogName, productType);
            }
            catch (Exception ex)
            {
                Logger.Error($"Issue encountered when FinishOnResume for {nameof(TimedLogAlarmActivity)}: {ex}");
            }
        }

        protected override bool ShouldAlertFire()
        {
            // If the ID is 0, it's not valid yet, skip this wakeup
            switch (_taskId)
            {
                case TestLogId:
                    // Special case for Test Alarm Notification
                    return true;
                case 0:
                    Logger.Warn("No valid task ID found!");
                    return false;
            }

            // A deleted or unknown task stops the alarm.
            TimedLogTask task = timedLogService.GetTimedLogTask(_taskId);
            if (task == null)
            {
                Logger.Warn("Task was not found");
                return false;
            }

            DateTime triggerTime = task.TriggerTime;
            DateTime now = timeService.NetworkTime;

            // Allow alert to go off if we're within an hour of the scheduled time
            bool isMissedWindowExceeded = now > triggerTime.AddHours(1);

            if (isMissedWindowExceeded)
            {
                Logger.Warn($"Timed log alert fired for {triggerTime} but log is past due");
                return false;
            }

            // A task that already has a temperature needs no reminder, even inside the window.
            if (task.RecordedTemperature != null)
            {
                Logger.Info("Timed log already has a temp recorded");
                return false;
            }

            return true;
        }

        protected override Intent GetStartIntent()
        {
            Logger.Debug($"Returning to RensaZa app for checklist ID {_taskId}");

            Intent intent = Application.Context.PackageManager.GetLaunchIntentForPackage(PackageName);
            // For the test ID, the launch intent is returned without a task ID.
            if (_taskId != TestLogId)
            {
                intent.PutExtra("timed_log_task_id", _taskId);
            }

            return intent;
        }
    }
}
