/*
 * Exercises a timed cooling log end to end. Each test starts the stub API server on a free
 * loopback port with its own store folder and launches the app signed in against it. The fact
 * saves a start reading, checks the three steps, their alarms and the posted reading, then enters
 * a later reading that meets the final target and checks that the log completes. DisposeAsync
 * clears the URL override and stops the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Timed temperature logs: the start and step view models over TimedLogService as
    /// AndroidApp's container builds them, signed in to the server replacement's timed log
    /// definitions on a free loopback port.
    /// </summary>
    public class TimedLogTests : IAsyncLifetime
    {
        WebApplication _server;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            // Each test gets a fresh store folder, so StoredReadings never sees posts left by
            // another test.
            var store = Path.Combine(Path.GetTempPath(), "alnovio-timedlog-store-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the system pick a free port, and Urls.First() then holds the address
            // actually bound.
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", storeDir: store);
            // The app is pointed at this server before it starts, and signing in waits for the
            // definition pulls to finish.
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        public async Task DisposeAsync()
        {
            // Without this, the override would stay in settings and point at a server that no
            // longer exists.
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        async Task<JsonNode[]> StoredReadings()
        {
            using var http = new HttpClient();
            // The store returns every body the app posted; each body's log_task_responses array is
            // flattened in the order the store lists them.
            var posts = (JsonArray)JsonNode.Parse(await http.GetStringAsync(_server.Urls.First() + "/_store/log_task_responses"));
            return posts.SelectMany(p => p["body"]["log_task_responses"].AsArray()).ToArray();
        }

        static Android.App.AlarmManager.Alarm[] AlarmsFor(TimedLogTask step) =>
            AndroidHost.AlarmManager.Alarms.Where(a => a.Operation.Intent.GetIntExtra("timed_log_task_id", 0) == step.Id).ToArray();

        [Fact]
        public async Task StartedCoolingLogSchedulesLaterStepsAndFinalReadingCompletesIt()
        {
            var service = App.Resolve<ITimedLogService>();
            // A definition that is no longer stored starts nothing.
            Assert.False(service.StartNewTimedLog(-1, "Anna", 150, "Soup pot", null));
            var start = App.Resolve<TimedLogStartViewModel>();
            start.EmployeeName = "Anna";
            start.ProductType = "Soup pot";
            start.SelectedLog = (await service.GetTimedLogDefinitions()).Single(d => d.Name == "Cooling cooked food");
            start.RecordedTemperature = new Temperature(150, TemperatureUnit.Fahrenheit);
            var before = App.Resolve<ITimeService>().NetworkTime;

            await start.SaveCommand.ExecuteAsync(null);

            // Ordering by trigger time puts the start step first and the two later steps after it.
            var steps = App.Resolve<IRensaZaDatabase>().TimedLogTasks.GetAll().OrderBy(t => t.TriggerTime).ToList();
            Assert.Equal(new[] { 135.0, 70, 41 }, steps.Select(t => t.TargetTemperature));
            Assert.Single(steps.Select(t => t.UniqueTimedLogKey).Distinct());
            Assert.True(steps[0].IsStart);
            Assert.Equal(150, steps[0].RecordedTemperature);
            // With equal bounds, the gap must be exactly two hours.
            Assert.InRange(steps[1].TriggerTime - steps[0].TriggerTime, TimeSpan.FromHours(2), TimeSpan.FromHours(2));
            // The before value is read ahead of saving, so the last step lands six hours after it,
            // allowing 0.1 hours of slack.
            Assert.InRange(steps[2].TriggerTime - before, TimeSpan.FromHours(6), TimeSpan.FromHours(6.1));
            // The start step is already recorded, so it needs no alarm.
            Assert.Empty(AlarmsFor(steps[0]));
            Assert.Single(AlarmsFor(steps[1]));
            Assert.Single(AlarmsFor(steps[2]));
            var list = App.Resolve<TimedLogSelectionViewModel>();
            list.Refresh();
            // The selection list shows only the two pending later steps, not the start step.
            Assert.Equal(new[] { steps[1].Id, steps[2].Id }, list.TimedLogTasks.Select(t => t.CurrentTask.Id));
            var first = Assert.Single(await StoredReadings());
            Assert.Equal(150, (double)first["RecordedTemperature"]);

            // The second step's reading already meets the final target (41 °F): the log completes.
            var entry = App.Resolve<TimedLogTaskEntryViewModel>();
            entry.Init(service.GetTimedLogTask(steps[1].Id));
            entry.EmployeeName = "Anna";
            entry.RecordedTemperature = new Temperature(40, TemperatureUnit.Fahrenheit);
            await entry.SaveCommand.ExecuteAsync(null);

            Assert.Empty(service.GetPendingTimedLogTasks());
            Assert.Empty(AlarmsFor(steps[1]));
            Assert.Empty(AlarmsFor(steps[2]));
            var readings = await StoredReadings();
            Assert.Equal(3, readings.Length);
            // The first stored reading is the 150 °F start; both readings after it carry the 40 °F
            // entry.
            Assert.Equal(new[] { 40.0, 40 }, readings.Skip(1).Select(r => (double)r["RecordedTemperature"]));
        }
    }
}
