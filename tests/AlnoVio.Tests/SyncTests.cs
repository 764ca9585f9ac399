/*
 * Checks sync against an API server that reads its data from a private copy of the default data
 * file, so a test can edit server data without affecting others. RecordReading creates one
 * unsynced timed log entry locally. The first test renames a list in the copy, clears the last
 * sync time and syncs, then expects the entry to be pushed and the renamed definition pulled. The
 * second points the app at a closed port and runs sync from UtilityPage, expecting the unreachable
 * alert and the entry left unsynced. DisposeAsync deletes the copied file after the server stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Cross.Views;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms.Internals;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Sync with the server: ISyncService as AndroidApp's container holds it, against the server
    /// replacement on a free loopback port with its own copy of the data file.
    /// </summary>
    public class SyncTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;
        string _dataFile;

        public async Task InitializeAsync()
        {
            _dataFile = Path.Combine(Path.GetTempPath(), "alnovio-sync-data-" + Guid.NewGuid().ToString("N") + ".json");
            // File.Copy throws if the target already exists, and the GUID makes the name new.
            File.Copy(ApiServerHost.DefaultDataFile, _dataFile);
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", _dataFile, Path.Combine(Path.GetTempPath(), "alnovio-sync-store-" + Guid.NewGuid().ToString("N")));
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        public async Task DisposeAsync()
        {
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
            File.Delete(_dataFile);
        }

        /// <summary>A timed log reading taken on the tablet: one unsynced step.</summary>
        static AlnoVio.Core.Models.TimedLogTask RecordReading()
        {
            var service = App.Resolve<ITimedLogService>();
            // Result waits synchronously for the definitions.
            var cooling = service.GetTimedLogDefinitions().Result.Single(d => d.Name == "Cooling cooked food");
            // A temperature of 140 is what the tests later match on, both locally and in the
            // server's store.
            Assert.True(service.StartNewTimedLog(cooling.Id, "Sam", 140, "Rice", null));
            // Single fails if any other unsynced entry at 140 is present.
            return Assert.Single(App.Resolve<IRensaZaDatabase>().TimedLogTasks.Get(t => !t.IsSynced && t.RecordedTemperature == 140));
        }

        [Fact]
        public async Task SyncPushesUnsyncedEntriesAndPullsChangedDefinitions()
        {
            var reading = RecordReading();
            var data = JsonNode.Parse(File.ReadAllText(_dataFile));
            data["lists"][0]["name"] = "Opening Checks (revised)";
            File.WriteAllText(_dataFile, data.ToJsonString());
            // Cleared so this sync runs with no previous sync time, which the test relies on to
            // pull the renamed list.
            _settings.Remove(SettingsKeys.LastSyncDateTime);

            Assert.True(await App.Resolve<ISyncService>().Sync(CancellationToken.None, true));

            Assert.True(App.Resolve<IRensaZaDatabase>().TimedLogTasks.Get(reading.Id).IsSynced);
            using var http = new HttpClient();
            var posts = (JsonArray)JsonNode.Parse(await http.GetStringAsync(_server.Urls.First() + "/_store/log_task_responses"));
            // Every stored post's log_task_responses are flattened together, so the reading may
            // arrive in any batch.
            Assert.Contains(posts.SelectMany(p => p["body"]["log_task_responses"].AsArray()), r => (double)r["RecordedTemperature"] == 140);
            var names = App.Resolve<IRensaZaDatabase>().ChecklistDefinitions.GetAll().Select(d => d.Name).ToList();
            Assert.Contains("Opening Checks (revised)", names);
            Assert.DoesNotContain("Opening Checks", names);
            // The sync must record a full-sync time.
            Assert.NotEqual(DateTime.MinValue, _settings.LastFullSync);
        }

        [Fact]
        public async Task SyncPageWithTheServerStoppedShowsUnreachableAndKeepsUnsyncedData()
        {
            var reading = RecordReading();
            // A server that is started and then disposed leaves an address where nothing listens.
            var stopped = await ApiServerHost.StartAsync("http://127.0.0.1:0");
            var url = stopped.Urls.First();
            await stopped.DisposeAsync();
            _settings.AddOrUpdate(SettingsKeys.ApiBaseUrlOverride, url, null);
            string alert = null;
            void Answer(object dialog)
            {
                if (dialog is AlertArguments a) { alert = a.Message; a.SetResult(true); }
            }
            AndroidHost.FormsDialogShown += Answer;
            try
            {
                var utility = (UtilityViewModel)new UtilityPage().BindingContext;
                await utility.SyncCommand.ExecuteAsync(null);
            }
            finally
            {
                AndroidHost.FormsDialogShown -= Answer;
            }

            // Checked after unsubscribing, using the text captured by the handler.
            Assert.Equal(AppResources.ApiNotReachableAlert, alert);
            Assert.False(App.Resolve<IRensaZaDatabase>().TimedLogTasks.Get(reading.Id).IsSynced);
        }
    }
}
