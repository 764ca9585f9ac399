/*
 * Each test starts a server replacement with its own temporary store folder, launches the app
 * signed in against it, and resolves services from App's container. OpenLocation pulls the
 * assessment content, the assignment and the store status, then builds the questions for one
 * organisation. The tests answer items through IAssessmentService. One pushes the answers and
 * reads back what the server recorded through its /_store endpoint; the other checks the draft
 * summary lists. DisposeAsync wipes the account's database rows and settings plus the base-URL
 * override before closing the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Graded assessments: AssessmentService as AndroidApp's container builds it, against the
    /// server replacement's assessment content on a free loopback port.
    /// </summary>
    public class AssessmentTests : IAsyncLifetime
    {
        /// <summary>
        /// The assessment id and organisation both tests open. The server's content must hold them,
        /// since OpenLocation asserts every pull succeeds.
        /// </summary>
        const string AssessmentId = "FSA-2026";
        const string Org = "L42";

        WebApplication _server;
        string _store;
        ISettingsService _settings;

        public async Task InitializeAsync()
        {
            // A unique folder per test run keeps records stored by one test out of another's
            // Stored reads, which each expect a single record.
            _store = Path.Combine(Path.GetTempPath(), "alnovio-assessment-store-" + Guid.NewGuid().ToString("N"));
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", storeDir: _store);
            await TestApp.LaunchSignedIn(_server.Urls.First());
            _settings = App.Resolve<ISettingsService>();
        }

        /// <summary>Leaves no account data behind: the database and the account's settings (hashes, tokens).</summary>
        void ClearAccount()
        {
            // Database rows go first, then every key listed as account-specific, so the next
            // launch signs in with no leftover hashes or tokens.
            App.Resolve<AlnoVio.Core.Data.IRensaZaDatabase>().ClearAllData();
            foreach (var key in SettingsKeys.AccountSpecificKeys)
                _settings.Remove(key);
        }

        public async Task DisposeAsync()
        {
            ClearAccount();
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        /// <summary>
        /// Fetches the server's recorded items of one kind as a JSON array; each item's body holds
        /// what the app sent.
        /// </summary>
        async Task<JsonArray> Stored(string kind)
        {
            using var http = new HttpClient();
            return (JsonArray)JsonNode.Parse(await http.GetStringAsync(_server.Urls.First() + "/_store/" + kind));
        }

        /// <summary>Pulls the content, the assignment and the store status, and builds the location's questions, as the wizard's pages do.</summary>
        static async Task<IAssessmentService> OpenLocation()
        {
            // Each pull is asserted, so a failing server call stops the test here rather than
            // showing up later as missing items.
            var service = App.Resolve<IAssessmentService>();
            Assert.True(await service.PullAssessments(true));
            service.CreateAssessments(null);
            Assert.True(await service.PullAssessmentLocations(AssessmentId));
            Assert.True(await service.PullStoreStatus(service.GetAssessmentByString(AssessmentId)));
            service.CreateAssessmentItemsByLocation(Org, AssessmentId);
            return service;
        }

        static ChecklistItem Item(IAssessmentService service, ChecklistItemType type)
        {
            // Single requires the location's content to hold exactly one item of the type asked
            // for. InitValue prepares the item before a value is set on it.
            var item = service.GetAssessmentItems(Org, AssessmentId).Single(i => i.Type == type);
            item.InitValue();
            return item;
        }

        [Fact]
        public async Task SubmittedAssessmentReachesTheServerWithItsAnswersAndPhotoAndTheLocationShowsCompleted()
        {
            var service = await OpenLocation();
            var photo = Path.Combine(TestHost.DataDir, "assessment-photo.jpg");
            // A small file written under the test data folder, so the temperature answer has a
            // photo to send.
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });

            var boolean = Item(service, ChecklistItemType.Boolean);
            // The boolean answer gets a corrective comment and common issue CI1; both appear later
            // on Q1's stored entry.
            service.SetValue(boolean, new BooleanChecklistValue("0", false), Org);
            boolean.CorrectiveComment = "Moved the meat down";
            service.SetCorrectiveAction(boolean, null, "CI1", "Raw meat above salads");
            var temp = Item(service, ChecklistItemType.ManualTemp);
            // The temperature of 38 Fahrenheit carries the photo path. The stored entry for Q2
            // therefore shows RawValue "38", and one photo record names Q2.
            service.SetValue(temp, new TemperatureChecklistValue(new Temperature(38, TemperatureUnit.Fahrenheit), null, null, photo, null), Org);
            service.SetValue(Item(service, ChecklistItemType.Numeric), new NumericChecklistValue("7", 0, 10), Org);
            service.UpdateAssessmentProgress(AssessmentId, Org, DateTime.Now, null, "Signed off", true);
            // The push sends this organisation's assessment answers and photo; the checks below
            // read what the server kept.
            await App.Resolve<IMaintenanceService>().PushAssessmentData(Org);

            var body = Assert.Single(await Stored("completed_assessments"))["body"];
            Assert.Equal(AssessmentId, (string)body["assessment"]);
            Assert.Equal(Org, (string)body["meta"]["Organization"]);
            var entries = body["entries"].AsArray().ToDictionary(e => (string)e["QuestionString"]);
            // Q1 to Q3 are the boolean, temperature and numeric items. Exactly these three entries
            // must be stored, in any order.
            Assert.Equal(new[] { "Q1", "Q2", "Q3" }, entries.Keys.OrderBy(k => k));
            Assert.Equal("CI1", (string)entries["Q1"]["SelectedCommonIssues"]);
            Assert.Equal("Moved the meat down", (string)entries["Q1"]["CorrectiveComment"]);
            Assert.Equal("38", (string)entries["Q2"]["RawValue"]);
            var photoRecord = Assert.Single(await Stored("assessment_photos"))["body"];
            Assert.Equal("Q2", (string)photoRecord["question"]);
            // The photo record holds a path, and some upload's path must end with it, which shows
            // the file itself was sent and not only its record.
            Assert.Contains((await Stored("uploads")).Select(u => (string)u["path"]), p => p.EndsWith((string)photoRecord["photoPath"]));

            // Pulling the store status again makes the location report Completed, which the server
            // derives from the stored submission.
            Assert.True(await service.PullStoreStatus(service.GetAssessmentByString(AssessmentId)));
            Assert.True(service.GetAssessmentLocationStatus(AssessmentId, Org).Completed);
        }

        [Fact]
        public async Task DraftSummaryListsATemperatureOutsideItsRangeAmongTheFailedAnswers()
        {
            var service = await OpenLocation();

            var temp = Item(service, ChecklistItemType.ManualTemp);
            // The temperature's minimum and maximum are taken from the item itself, and the test
            // relies on 38 Fahrenheit lying outside them.
            service.SetValue(temp, new TemperatureChecklistValue(new Temperature(38, TemperatureUnit.Fahrenheit),
                new Temperature(temp.MinimumAllowedValue.Value, TemperatureUnit.Fahrenheit), new Temperature(temp.MaximumAllowedValue.Value, TemperatureUnit.Fahrenheit), null, null), Org);
            service.SetValue(Item(service, ChecklistItemType.Numeric), new NumericChecklistValue("7", 0, 10), Org);

            // Q2, the out-of-range temperature, is the only No. Q3, the numeric 7 within 0 to 10,
            // is the only Yes. Q1, left unanswered, is the only skipped item.
            Assert.Equal("Q2", Assert.Single(service.GetAssessmentSummaryDraftNo(AssessmentId, Org)).QuestionStringId);
            Assert.Equal("Q3", Assert.Single(service.GetAssessmentSummaryDraftYes(AssessmentId, Org)).QuestionStringId);
            Assert.Equal("Q1", Assert.Single(service.GetAssessmentSummaryDraftSkipped(AssessmentId, Org)).QuestionStringId);
        }
    }
}
