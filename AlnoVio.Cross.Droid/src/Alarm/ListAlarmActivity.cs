/*
 * Checklist variant of the alarm screen: it reads the list ID and name from its intent, fills in
 * the due message and lets the alarm fire only while the checklist has an alert date and is not
 * past due. The ID -1 marks a test alarm that always fires and skips the checklist lookup.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using AlnoVio.Core;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using System;
using AlnoVio.Core.Contracts.Services;
using Xamarin.Forms;
using Application = Android.App.Application;

namespace AlnoVio.Cross.Droid.Alarm
{
    /// <summary>
    /// SingleInstance keeps the alarm in its own task, and NoHistory drops it from history once the
    /// user leaves, which matches OnStop finishing it.
    /// </summary>
    [Activity(Label = "RensaZa Alert", LaunchMode = LaunchMode.SingleInstance, ParentActivity = typeof(MainActivity), Theme = "@style/MainTheme", NoHistory = true)]
    public class ListAlarmActivity : AlarmActivityBase
    {
        /// <summary>
        /// Test alarm ID: it bypasses the lookup in ShouldAlertFire and is not added to the start
        /// intent.
        /// </summary>
        private const int TestListId = -1;

        private int _listId;

        protected override string IconKey => "warning";

        protected override string StartButtonText => AppResources.AlertStartList;

        protected override string CancelButtonText => AppResources.AlertCancel;

        protected override string SnoozeButtonText => AppResources.AlertSnooze;

        protected override void StartOnResume()
        {
            base.StartOnResume();

            // A missing "list_id" extra reads as 0, which ShouldAlertFire rejects.
            _listId = Intent.GetIntExtra("list_id", 0);
            Logger.Info($"Starting alarm for list with ID " + _listId);
        }

        protected override void FinishOnResume()
        {
            base.FinishOnResume();
            try
            {
                // Set the alert message.
                var alertMessage = FindViewById<TextView>(Resource.Id.alert_text);
                var listName = Intent.GetStringExtra("list_name");
                // The list name from the intent fills the message template; a failure only logs
                // and leaves the layout text.
                alertMessage.Text = string.Format(AppResources.ChecklistDueAlertMessage, listName);
            }
            catch (Exception ex)
            {
                Logger.Error($"Issue encountered with ListAlarmActivity FinishOnResume: {ex}");
            }
        }

        protected override bool ShouldAlertFire()
        {
            // If the ID is 0, it's not valid yet, skip this wakeup
            switch (_listId)
            {
                case TestListId:
                    // Special case for Test Alarm Notification
                    return true;
                case 0:
                    Logger.Warn("No valid list ID found!");
                    return false;
            }

            Logger.Info($"Getting checklist {_listId}...");
            // An ID that no longer matches a stored checklist stops the alarm.
            Checklist checklist = checklistService.GetChecklist(_listId);
            if (checklist == null)
            {
                Logger.Warn("List was not found");
                return false;
            }

            DateTime? alertDate = checklist.GetAlertDate();
            DateTime? dueDate = checklist.DueDate;
            var now = timeService.NetworkTime;

            // Uses network time rather than the device clock. For example, a due date of 10:00 and
            // a network time of 10:01 make the list past due, so no sound plays.
            bool pastDue = dueDate.HasValue && now > dueDate.Value;

            if (!alertDate.HasValue)
            {
                string alertDateString = alertDate.HasValue ? alertDate.ToString() : "<none>";
                Logger.Warn($"Checklist alert date ({alertDateString}) is not valid for current time ({now})");

                return false;
            }

            if (pastDue)
            {
                Logger.Warn($"Checklist alert fired for {alertDate} but list is past due ({dueDate})");
                return false;
            }

            return true;
        }

        protected override Intent GetStartIntent()
        {
            Logger.Debug($"Returning to RensaZa app for checklist ID {_listId}");

            Intent intent = Application.Context.PackageManager.GetLaunchIntentForPackage(PackageName);
            // For the test ID, the launch intent is returned without a list ID.
            if (_listId != TestListId)
            {
                intent.PutExtra("list_id", _listId);
            }

            return intent;
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum]Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
        }
    }
}
