/*
 * Follows one checklist reminder through the Android layer. The test schedules "Opening Checks" an
 * hour ahead and fires the alarm's pending intent. It then checks the posted notification's title,
 * channel and three actions, and sends the snooze action. Each test starts a server and launches
 * the app signed in so that the checklist exists locally, and the API override is removed
 * afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.Droid.Alarm;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Reminders: a due list's alarm as NotificationService sets it, delivered to
    /// AlarmBroadcastReceiver, and the actions of the notification it posts, with the app running
    /// (AndroidApp's container) and signed in to the server replacement.
    /// </summary>
    public class ReminderTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0");
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        public async Task DisposeAsync()
        {
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        [Fact]
        public void ListAlarmPostsDueNotificationOnAppChannelAndSnoozeSetsItFiveMinutesOn()
        {
            var list = App.Resolve<IChecklistService>().GetChecklists(true).First(c => c.Name == "Opening Checks");
            App.Resolve<INotificationService>().Schedule(list, TimeHelper.Now.AddHours(1));
            // Single also shows that scheduling set exactly one alarm for this list.
            var alarm = AndroidHost.AlarmManager.Alarms.Single(a => a.Operation.Intent.GetIntExtra("list_id", 0) == list.Id);

            alarm.Operation.Send();

            // The notification is found by an action that carries the list id. Its key is kept to
            // check later that snoozing removes it.
            var (key, posted) = AndroidHost.NotificationManager.Notifications
                .Single(n => n.Value.Actions.Any(a => a.ActionIntent?.Intent.GetIntExtra("list_id", 0) == list.Id));
            Assert.Equal(AppResources.ChecklistAlarmTitle, posted.Title);
            // The channel must already be registered with the notification manager.
            Assert.Contains(posted.ChannelId, AndroidHost.NotificationManager.Channels.Keys);
            Assert.Equal(new[] { AppResources.AlertSnooze, AppResources.AlertStart, AppResources.AlertDismiss }, posted.Actions.Select(a => a.Title));

            // Taken just before snoozing so the due time can be bounded on both sides.
            var beforeSnooze = TimeHelper.Now;
            posted.Actions.Single(a => a.Title == AppResources.AlertSnooze).ActionIntent.Send();

            Assert.DoesNotContain(key, AndroidHost.NotificationManager.Notifications.Keys);
            var snoozed = AndroidHost.AlarmManager.Alarms.Single(a => a.Operation.Intent.GetIntExtra("list_id", 0) == list.Id);
            // TriggerAtMillis is in Unix epoch milliseconds and is turned into local time for the
            // comparison.
            var due = DateTimeOffset.FromUnixTimeMilliseconds(snoozed.TriggerAtMillis).LocalDateTime;
            // Example: a snooze sent at 10:00:00 must fall between 10:04:59 and five minutes after
            // the later reading plus one second. This allows for the time the call takes.
            Assert.InRange(due, beforeSnooze.AddMinutes(5).AddSeconds(-1), TimeHelper.Now.AddMinutes(5).AddSeconds(1));
        }
    }
}
