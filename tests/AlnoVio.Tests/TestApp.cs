using System;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using Android.App;
using Android.Content;

namespace AlnoVio.Tests
{
    /// <summary>
    /// The app started afresh for each test in the one test process, as a device starts it after its process was
    /// killed: the app an earlier test left running is taken down first, and what that test left (account data,
    /// tokens, alarms, notifications) is cleared before MainActivity is launched against the test's server.
    /// </summary>
    static class TestApp
    {
        /// <summary>
        /// Takes down the app an earlier test left running: its activities are paused, stopped and destroyed (the app
        /// goes to sleep, so its probe scans stop) and the main thread runs what was posted to it.
        /// </summary>
        public static void Stop()
        {
            foreach (var activity in AndroidHost.Activities)
                AndroidHost.Destroy(activity);
            AndroidHost.MainLooper.Drain();
        }

        /// <summary>
        /// Launches MainActivity on a signed-out tablet with no account data, alarms or notifications, pointed at the
        /// server at apiBaseUrl (none when null) before the app starts, so nothing it starts reaches another server.
        /// </summary>
        public static void Launch(string apiBaseUrl = null)
        {
            Stop();
            var settings = new SettingsService();
            new SqliteRensaZaDatabase().ClearAllData();
            foreach (var key in SettingsKeys.AccountSpecificKeys)
                settings.Remove(key);
            settings.Remove(SettingsKeys.Username(Xamarin.Forms.Device.Android));
            settings.Remove(SettingsKeys.Password(Xamarin.Forms.Device.Android));
            settings.ResetTokens();
            foreach (var alarm in AndroidHost.AlarmManager.Alarms)
                AndroidHost.AlarmManager.Cancel(alarm.Operation);
            foreach (var posted in AndroidHost.NotificationManager.Notifications.Keys)
                AndroidHost.NotificationManager.Cancel(posted.Tag, posted.Id);
            if (apiBaseUrl != null)
                settings.AddOrUpdate(SettingsKeys.ApiBaseUrlOverride, apiBaseUrl, null);
            else
                settings.Remove(SettingsKeys.ApiBaseUrlOverride);

            AndroidHost.Launch(new Intent(AndroidHost.Application, typeof(MainActivity)));
            AndroidHost.MainLooper.Drain();
        }

        /// <summary>Launches the app as Launch does and signs in as the account page does, then waits for the work the sign-in set off.</summary>
        public static async Task LaunchSignedIn(string apiBaseUrl)
        {
            Launch(apiBaseUrl);
            await App.Resolve<IAuthenticationService>().Save("demo", "manager", "alnovio");
            await Settled();
        }

        /// <summary>Waits until the app has no sync running and its main thread has run what was posted to it.</summary>
        public static async Task Settled()
        {
            var app = (App)Xamarin.Forms.Application.Current;
            for (var waited = TimeSpan.Zero; app.IsSyncing && waited < TimeSpan.FromSeconds(60); waited += TimeSpan.FromMilliseconds(20))
                await Task.Delay(20);
            AndroidHost.MainLooper.Drain();
        }
    }
}
