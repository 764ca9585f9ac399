using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Logging;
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
        static TestApp() => Logger.Current = new PullLog(Logger.Current);

        /// <summary>
        /// Takes down the app an earlier test left running: its activities are paused, stopped and destroyed (the app
        /// goes to sleep, so its probe scans stop), the main thread runs what was posted to it and the work it set off
        /// without awaiting it (PullLog) finishes.
        /// </summary>
        public static void Stop()
        {
            foreach (var activity in AndroidHost.Activities)
                AndroidHost.Destroy(activity);
            AndroidHost.MainLooper.Drain();
            // Work it left running writes into the database and settings the next test starts from; work that never
            // writes its last line (a pull ending in a refused token, an unanswered time request) is no longer counted.
            System.Threading.SpinWait.SpinUntil(() => PullLog.Open <= 0, TimeSpan.FromSeconds(10));
            PullLog.Reset();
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

        /// <summary>
        /// Waits until the app has no sync running, the work that a sign-in sets off without awaiting it (PullLog) has
        /// finished, and its main thread has run what was posted to it.
        /// </summary>
        public static async Task Settled()
        {
            var app = Xamarin.Forms.Application.Current as App;
            for (var waited = TimeSpan.Zero; (app?.IsSyncing == true || PullLog.Open > 0) && waited < TimeSpan.FromSeconds(60); waited += TimeSpan.FromMilliseconds(20))
                await Task.Delay(20);
            AndroidHost.MainLooper.Drain();
        }

        /// <summary>
        /// The app's log (Logger.Current, passed on unchanged), which counts work the app sets off without awaiting it,
        /// from the line it writes first to the line it writes last (the app keeps no other trace of it): the pulls
        /// of task and message definitions, the dashboard's refresh of the customer info on the main thread, and the
        /// time server's answers to the clock check's requests.
        /// </summary>
        sealed class PullLog : ILogger
        {
            static readonly int[] open = new int[4];
            readonly ILogger inner;

            public PullLog(ILogger inner) { this.inner = inner; }

            public static int Open => open.Sum(n => Math.Max(n, 0));

            public static void Reset() { for (var i = 0; i < open.Length; i++) System.Threading.Interlocked.Exchange(ref open[i], 0); }

            public LogLevel LogLevel { get => inner.LogLevel; set => inner.LogLevel = value; }
            public void Debug(string message) { Count(message); inner.Debug(message); }
            public void Warn(string message) { Count(message); inner.Warn(message); }
            public void Info(string message) { Count(message); inner.Info(message); }
            public void Error(string message) { Count(message); inner.Error(message); }
            public void Verbose(string message) { Count(message); inner.Verbose(message); }
            public int Purge(int numberToKeep) => inner.Purge(numberToKeep);

            static void Count(string message)
            {
                var kinds = new[] { "task", "message" };
                for (var i = 0; i < kinds.Length; i++)
                {
                    if (message == $"Refreshing {kinds[i]} definitions from server")
                        System.Threading.Interlocked.Increment(ref open[i]);
                    else if ((message.StartsWith("Saved ") && message.EndsWith($" {kinds[i]} definition(s)"))
                             || message == $"No {kinds[i]} definitions received from the server"
                             || message.StartsWith($"Error occurred while pulling {kinds[i]} definitions."))
                        System.Threading.Interlocked.Decrement(ref open[i]);
                }

                if (message == "Refreshing customer info..." && AndroidHost.MainLooper.IsCurrentThread)
                    System.Threading.Interlocked.Increment(ref open[2]);
                else if (message.StartsWith("Default URI on Load: ") || message.StartsWith("GroupID After Refresh: "))
                    System.Threading.Interlocked.Decrement(ref open[2]);

                if (message.StartsWith("Sent network time request to "))
                    System.Threading.Interlocked.Increment(ref open[3]);
                else if (message.StartsWith("[SystemTimeService] Reset") || message.StartsWith("Network date appears to be incorrect")
                         || message.StartsWith("WARNING: Time server response too short"))
                    System.Threading.Interlocked.Decrement(ref open[3]);
            }
        }
    }
}
