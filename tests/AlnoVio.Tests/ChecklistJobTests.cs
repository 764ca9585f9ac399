/*
 * Drives checklist jobs end to end. Each test starts the server replacement with its own store
 * folder on a free loopback port, launches the app signed in to it, and then works through the
 * app's own view models resolved from its container. The helpers copy how pages set things up:
 * OpeningChecks refreshes the selection list, Wizard opens the wizard on an item, Entry binds a
 * data entry view model to the wizard's selected item, and EnterOutOfSpec saves a number and
 * captures the corrective action prompt. Results are checked in the local checklist service and in
 * the server store's record of posted responses, which is read back over HTTP.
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
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Stubs.ApiServer;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms.Internals;
using Xunit;

namespace AlnoVio.Tests
{
    /// <summary>
    /// Checklists: the selection, wizard, data entry, corrective action and checklist view
    /// models over the services of AndroidApp's container, signed in to the server replacement's
    /// lists on a free loopback port.
    /// </summary>
    public class ChecklistJobTests : IAsyncLifetime
    {
        /// <summary>
        /// Started in InitializeAsync; its first URL is the base address for the app's sign-in and
        /// for the store reads in the tests.
        /// </summary>
        WebApplication _server;
        ISettingsService _settings;
        IChecklistService _checklists;

        public async Task InitializeAsync()
        {
            // A unique folder name per run gives each test its own server store.
            var store = Path.Combine(Path.GetTempPath(), "alnovio-checklist-store-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the operating system pick a free port; the bound address is then read
            // back from _server.Urls.
            _server = await ApiServerHost.StartAsync("http://127.0.0.1:0", storeDir: store);
            await TestApp.LaunchSignedIn(_server.Urls.First());
            // Services are resolved only after the launch, so they come from the container of the
            // app that is now running.
            _settings = App.Resolve<ISettingsService>();
            _checklists = App.Resolve<IChecklistService>();
        }

        public async Task DisposeAsync()
        {
            // Removes the API base URL override so that no later run keeps the address of this
            // server once it has been disposed.
            _settings.Remove(SettingsKeys.ApiBaseUrlOverride);
            await _server.DisposeAsync();
        }

        /// <summary>
        /// Refreshes the selection list and returns the one checklist named Opening Checks; Single
        /// throws if the server's lists give none or more than one.
        /// </summary>
        async Task<ChecklistPresenter> OpeningChecks()
        {
            var selection = App.Resolve<ChecklistSelectionViewModel>();
            await selection.Refresh(0, true, false);
            return selection.Checklists.Single(c => c.Name == "Opening Checks");
        }

        /// <summary>The wizard on the list's item of the given type, as ChecklistPage opens it.</summary>
        ChecklistWizardViewModel Wizard(int checklistId, ChecklistItemType type)
        {
            var wizard = App.Resolve<ChecklistWizardViewModel>();
            // Init takes the id of the first item of that type in the order GetChecklistItems
            // returns.
            wizard.Init(_checklists.GetChecklistItems(checklistId).First(i => i.Type == type).Id);
            return wizard;
        }

        /// <summary>The item's data entry view model as ChecklistWizardPage.FillContainer sets it up.</summary>
        static T Entry<T>(ChecklistWizardViewModel wizard) where T : class, IDataEntryViewModel
        {
            var entry = ServiceLocator.Current.ResolveDataEntryViewModel<T>();
            // Wizard is assigned before Init, and Init reads the wizard's selected item: the item
            // the wizard was opened on, or the one it moved to after the last save.
            entry.Wizard = wizard;
            entry.Init(wizard.SelectedItem);
            return entry;
        }

        /// <summary>Enters an out-of-spec number and returns the corrective action page's view model for it.</summary>
        static async Task<CorrectiveActionViewModel> EnterOutOfSpec(ChecklistWizardViewModel wizard, string number)
        {
            ActionArgs prompt = null;
            // Captures the arguments of the wizard's corrective action prompt; if the save raises
            // none, the assertion below fails.
            wizard.OnPromptForCorrectiveAction += (s, a) => prompt = a;
            var numeric = Entry<DataEntryNumericViewModel>(wizard);
            numeric.UserInput = number;
            await numeric.SaveCommand.ExecuteAsync(null);
            Assert.NotNull(prompt);

            // The corrective page is built from the prompt's item and value, which ties the chosen
            // action to the saved out-of-spec entry.
            var corrective = App.Resolve<CorrectiveActionViewModel>();
            corrective.Init(prompt.ChecklistItem, prompt.ChecklistValue);
            return corrective;
        }

        [Fact]
        public async Task CompletedListPushesInSpecValueAndOutOfSpecValueWithItsCorrectiveAction()
        {
            var opening = await OpeningChecks();
            var wizard = Wizard(opening.Id, ChecklistItemType.Boolean);

            var boolean = Entry<DataEntryBooleanViewModel>(wizard);
            boolean.DataValue.Value = true;
            await boolean.SaveCommand.ExecuteAsync(null);

            // The wizard moves on by itself after the save, and the rest of the test needs the
            // next item to be the numeric one.
            Assert.Equal(ChecklistItemType.Numeric, wizard.SelectedItem.Type);
            var corrective = await EnterOutOfSpec(wizard, "150");
            await corrective.SelectOptionCommand.ExecuteAsync(corrective.Options.Single(o => o.Item.Description == "Remixed sanitizer"));
            corrective.CustomText = "Strip read low";
            Assert.True(await corrective.ExecuteSaveClicked());

            var checklist = App.Resolve<ChecklistViewModel>();
            checklist.Init(opening.Id);
            // Completing shows a confirmation dialog; this handler answers it with true. The
            // finally removes the handler, so it is subscribed only while the command runs.
            Action<object> confirm = d => (d as AlertArguments)?.SetResult(true);
            AndroidHost.FormsDialogShown += confirm;
            try
            {
                await checklist.CompleteCommand.ExecuteAsync(null);
            }
            finally
            {
                AndroidHost.FormsDialogShown -= confirm;
            }

            using var http = new HttpClient();
            var posts = (JsonArray)JsonNode.Parse(await http.GetStringAsync(_server.Urls.First() + "/_store/responses"));
            // Each stored post holds a body with a responses array. Flattening these arrays and
            // keying them by ExternalItemId gives one answer per item, and ToDictionary throws if
            // an item was sent twice.
            var sent = posts.SelectMany(p => p["body"]["responses"].AsArray()).ToDictionary(r => (string)r["ExternalItemId"]);
            // Item 1001 is the boolean item, sent as 1 for true with no corrective action; 1002 is
            // the numeric item.
            Assert.Equal("1", (string)sent["1001"]["RawValue"]);
            Assert.Null((string)sent["1001"]["SelectedCorrectiveActionExternalId"]);
            Assert.Equal("150", (string)sent["1002"]["RawValue"]);
            // The selected option's external id travels with the numeric answer.
            Assert.Equal("2021", (string)sent["1002"]["SelectedCorrectiveActionExternalId"]);
            // The response text is the option's description and the custom text, joined by a
            // semicolon.
            Assert.Equal("Remixed sanitizer;Strip read low", (string)sent["1002"]["CorrectiveActionResponse"]);
            Assert.True(_checklists.GetChecklist(opening.Id).IsCompleted);
        }

        [Fact]
        public async Task LastRequiredAnswerMarksTheListCompletedAndPushesIt()
        {
            var opening = await OpeningChecks();
            var wizard = Wizard(opening.Id, ChecklistItemType.Boolean);
            // Fills every other required item directly through the service, so the boolean answer
            // saved in the wizard is the last required one.
            foreach (var item in _checklists.GetChecklistItems(opening.Id).Where(i => i.Required && i.Id != wizard.ChecklistItem.Id))
                _checklists.SetValue(item, new TextChecklistValue("answered"));
            // Checked before the save, which shows that the completion below comes from the
            // wizard's save.
            Assert.False(_checklists.IsChecklistCompleted(opening.Id));

            var boolean = Entry<DataEntryBooleanViewModel>(wizard);
            boolean.DataValue.Value = true;
            await boolean.SaveCommand.ExecuteAsync(null);

            // No CompleteCommand runs here, so the save alone marks the list completed and posts
            // the answer.
            Assert.True(_checklists.IsChecklistCompleted(opening.Id));
            using var http = new HttpClient();
            var posts = (JsonArray)JsonNode.Parse(await http.GetStringAsync(_server.Urls.First() + "/_store/responses"));
            Assert.Contains(posts.SelectMany(p => p["body"]["responses"].AsArray()), r => (string)r["ExternalItemId"] == "1001" && (string)r["RawValue"] == "1");
        }

        [Fact]
        public async Task RetriesStopAtTheListsLimitAndAreSentWithTheEntry()
        {
            var opening = await OpeningChecks();
            var wizard = Wizard(opening.Id, ChecklistItemType.Numeric);
            Assert.Equal(2, opening.Checklist.AllowedRetries);

            foreach (var value in new[] { "150", "160" })
            {
                var retry = await EnterOutOfSpec(wizard, value);
                Assert.True(await retry.ExecuteRetryClicked());
            }

            Action<object> dismiss = d => (d as AlertArguments)?.SetResult(true);
            // Any dialog shown while the third value is entered, or while its retry is refused, is
            // answered with true.
            AndroidHost.FormsDialogShown += dismiss;
            CorrectiveActionViewModel last;
            try
            {
                last = await EnterOutOfSpec(wizard, "170");
                Assert.False(last.CanRetry);
                Assert.False(await last.ExecuteRetryClicked());
            }
            finally
            {
                AndroidHost.FormsDialogShown -= dismiss;
            }

            // Any option with a corrective action attached is enough for the save.
            await last.SelectOptionCommand.ExecuteAsync(last.Options.First(o => o.Item.CorrectiveAction != null));
            Assert.True(await last.ExecuteSaveClicked());
            var item = _checklists.GetChecklistItem(wizard.ChecklistItem.Id);
            // The count stays at the limit of 2 even though three out-of-spec values were entered.
            Assert.Equal(2, item.RetryCount);
            // The unsynced entry for item 1002 carries the two retried values in the order they
            // were entered; the saved value 170 is not among them.
            var entry = App.Resolve<IRensaZaDatabase>().GetChecklistItemDataToSync().Single(e => e.ExternalItemId == "1002");
            Assert.Equal(new[] { "150", "160" }, entry.RetryRecords.Select(r => r.Value));
        }

        [Fact]
        public async Task ListOutsideItsWindowRefusesToOpenAndListWithProbeItemNeedsAProbe()
        {
            var selection = App.Resolve<ChecklistSelectionViewModel>();
            var opening = await OpeningChecks();
            Assert.True(selection.CanOpenChecklist(opening, out _));
            Assert.True(selection.ChecklistRequiresProbe(opening.Id));

            // The date comes from the app's time service, so the hand-made lists fall on that
            // service's today.
            var today = App.Resolve<ITimeService>().NetworkTime.Date;
            var late = new TimeSpan(23, 59, 59);
            var future = new ChecklistPresenter(new Checklist { StartDate = today, Interval = new ChecklistInterval(late, late) }, _checklists, TimeSpan.Zero);
            Assert.False(selection.CanOpenChecklist(future, out var notYet));
            // The message formats the start as date plus time, here today + 23:59:59.
            Assert.Equal(string.Format(AppResources.ChecklistNotAvailableFormat, today + late), notYet);

            var past = new ChecklistPresenter(new Checklist { StartDate = today, Interval = new ChecklistInterval(TimeSpan.Zero, TimeSpan.Zero) }, _checklists, TimeSpan.Zero);
            Assert.False(selection.CanOpenChecklist(past, out var expired));
            Assert.Equal(AppResources.ChecklistNotActive, expired);
        }

        [Fact]
        public async Task NumericEntryShowsTheItemsAllowedRange()
        {
            var opening = await OpeningChecks();
            var numeric = Entry<DataEntryNumericViewModel>(Wizard(opening.Id, ChecklistItemType.Numeric));

            // The range text is built from the item's limits, 200 and 400, through the resource
            // format.
            Assert.Equal(string.Format(AppResources.AllowedValueRangeFormat, 200, 400), numeric.ValidRangeDescription);
        }
    }
}
