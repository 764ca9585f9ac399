using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Cross.Views;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using AndroidX.Work;
using Firebase.Messaging;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Background work and alerts: the sync worker as BackgroundService enqueues it and the
    /// WorkManager stand-in runs it, and a sensor alert push through alarm and notification, with
    /// AndroidApp running against the server replacement.
    /// </summary>
    public class BackgroundTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", storeDir: Path.Combine(Path.GetTempPath(), "alnovio-background-store-" + Guid.NewGuid().ToString("N")));
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        public async Task DisposeAsync()
        {
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        [Fact]
        public async Task FullSyncRunsSyncWorkerThroughWorkManagerToASync()
        {
            _settings.Remove(SettingsKeys.LastSyncDateTime);

            App.Resolve<IBackgroundService>().FullSync();
            var result = await WorkManager.Instance.RunAsync("SyncWorker", TimeSpan.FromSeconds(60));

            Assert.Equal("Success", result?.Name);
            Assert.NotEqual(DateTime.MinValue, _settings.LastFullSync);
        }

        [Fact]
        public async Task SignInSubscribesTheAppsPushTopics()
        {
            // Clears every topic first, so the check below shows that this sign-in subscribed
            // them.
            foreach (var topic in FirebaseMessaging.Instance.Topics)
                await FirebaseMessaging.Instance.UnsubscribeFromTopic(topic);

            await TestApp.LaunchSignedIn(_server.Urls.First());

            // The expected topics include the account name and the device's own id. Except leaves
            // only the missing ones, so extra subscriptions do not fail the test.
            var expected = new[] { "alerts", "system", "demo", App.Resolve<IDeviceInfoService>().UniqueDeviceId };
            Assert.Empty(expected.Except(FirebaseMessaging.Instance.Topics));
        }

        [Fact]
        public async Task AlertPushOpensAlertPageWithTheAlert()
        {
            // The push carries title, body and alert id as data; the test then looks for the alarm
            // the app scheduled with that body.
            await FirebaseMessaging.Deliver(new RemoteMessage.Builder(AndroidHost.PackageName)
                .AddData("title", "Sensor Alert").AddData("body", "Walk-in fridge at 9 C").AddData("alert_id", "77").Build());

            // Last picks the newest matching alarm. Cancelling it and sending its pending intent
            // by hand stands in for the alarm firing.
            var alarm = AndroidHost.AlarmManager.Alarms.Last(a => a.Operation.Intent.GetStringExtra("notification_body") == "Walk-in fridge at 9 C");
            AndroidHost.AlarmManager.Cancel(alarm.Operation);
            alarm.Operation.Send();
            // The notification posted from that alarm is tapped through its content intent, and
            // the activity the tap started is launched.
            var notification = AndroidHost.NotificationManager.Notifications.Values.Last(n => n.Text == "Walk-in fridge at 9 C");
            notification.ContentIntent.Send();
            AndroidHost.Launch(AndroidHost.StartedActivities.Last());

            // Polls up to 200 times at 50 ms, about 10 seconds, until the current page is an
            // AlertPage bound to this alert's body. If it never arrives, the asserts below fail.
            for (var i = 0; i < 200 && ((FormsPlatform.CurrentPage as AlertPage)?.BindingContext as AlertViewModel)?.SensorAlertBody != "Walk-in fridge at 9 C"; i++)
                await Task.Delay(50);
            var alert = (AlertViewModel)Assert.IsType<AlertPage>(FormsPlatform.CurrentPage).BindingContext;
            Assert.Equal("Sensor Alert", alert.SensorAlertTitle);
            Assert.Equal("Walk-in fridge at 9 C", alert.SensorAlertBody);
        }
    }
}
