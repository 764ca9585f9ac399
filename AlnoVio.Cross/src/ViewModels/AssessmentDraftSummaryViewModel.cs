/*
 * Backs the draft summary page for one assessment at one location. Init stores the assessment id
 * and org string and looks up the location. Refresh then gathers checklist items answered No,
 * skipped, N/A and Yes, in that order, copies each item's last saved photo and text flags onto it,
 * and wraps each one in a presenter. Priorities counts, for each priority among the No items,
 * those whose saved entry has a corrective action response, and RefreshPriorities turns the counts
 * into text. Final, Save and Cancel switch between the list and a final-comment prompt. Sync and
 * the app's synchronization events push data and reload the list.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Views;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Contracts;
using AlnoVio.Core.Services;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Resources;
using Xamarin.Essentials;
using AlnoVio.Cross.Presenters;
using Plugin.Media.Abstractions;
using Xamarin;
using Xamarin.Forms;
using System.Windows.Input;
using System.Linq;
using Plugin.Connectivity;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Logging;
using AlnoVio.Cross.Helpers;

namespace AlnoVio.Cross.ViewModels
{
    public class AssessmentDraftSummaryViewModel : BaseViewModel
    {
        private readonly IApp _app;
        private readonly IMaintenanceService _maintenanceService;
        private readonly ITimeService _timeService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IBackgroundService _backgroundService;
        private readonly ILocalizationService _localizationService;
        private readonly IDialogService _dialogService;
        private readonly IAssessmentService _assessmentService;

        /// <summary>
        /// Only the sync event handlers set this, and they raise its notification themselves
        /// because the auto-property setter does not.
        /// </summary>
        public bool IsSynchronizing { get; set; }

        public string StatusMessage { get; set; }

        private string _storeInfo;
        public string StoreInfo
        {
            get { return _storeInfo; }
            set { _storeInfo = value; }
        }

        private bool _promptForFinal;
        public bool PromptingForFinal
        {
            get { return _promptForFinal; }
            set
            {
                _promptForFinal = value;
                OnPropertyChanged("PromptingForFinal");
            }
        }

        public string UserInput { get; set; }

        private string _lastEntryCustomText;

        private bool _isSelection;
        public bool IsSelection
        {
            get { return _isSelection; }
            set
            {
                _isSelection = value;
                OnPropertyChanged("IsSelection");
            }
        }

        /// <summary>
        /// Raised by ItemSelected, only for items whose status is No, so the view can open a
        /// corrective-action prompt.
        /// </summary>
        public event PromptForCorrectiveAction OnPromptForCorrectiveAction;

        public bool IsShowingCorrectiveAction = false;

        public ChecklistItemPresenter SelectedItem { get; set; }

        public IList<ChecklistItemPresenter> AssessmentDraft { get; set; }

        /// <summary>
        /// Raw items behind AssessmentDraft, in the same order; each Refresh replaces this with a
        /// new list.
        /// </summary>
        public IList<ChecklistItem> AssessmentDraftItems { get; private set; }

        private bool _isEnglish;
        private string _englishChecklistName;

        private AsyncCommand _finalCommand;
        public IAsyncCommand FinalCommand => _finalCommand ?? (_finalCommand = new AsyncCommand(Final, this));

        private AsyncCommand _syncCommand;
        public AsyncCommand SyncCommand => _syncCommand ?? (_syncCommand = new AsyncCommand(Sync, this));
        
        private AsyncCommand _saveCommand;
        public IAsyncCommand SaveCommand => _saveCommand ?? (_saveCommand = new AsyncCommand(Save, this));

        private AsyncCommand _cancelCommand;
        public IAsyncCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new AsyncCommand(Cancel, this));

        private ICommand _refreshCommand;
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new Command(() => { Refresh(); }));

        public AssessmentLocation SelectedLocation { get; set; }
        private string AssessmentStringId { get; set; }
        private string OrgString { get; set; }

        public AssessmentDraftSummaryViewModel(ISettingsService settingsService
                                               , IApp app
                                               , IMaintenanceService maintenanceService
                                               , ITimeService timeService
                                               , IDeviceInfoService deviceInfoService
                                               , IBackgroundService backgroundService
                                               , ILocalizationService localizationService
                                               , IDialogService dialogService
                                               , IAssessmentService assessmentService) : base(settingsService)
        {
            _app = app;
            _maintenanceService = maintenanceService;
            _timeService = timeService;
            _deviceInfoService = deviceInfoService;
            _backgroundService = backgroundService;
            _localizationService = localizationService;
            _dialogService = dialogService;
            _assessmentService = assessmentService;

            // Starting state: the list is shown, the final prompt is hidden, and no refresh is
            // running.
            PromptingForFinal = false;
            IsSelection = true;
            isRefreshing = false;

            // Collates the Priority Definitions to present to the user
            Priorities = new Dictionary<string, int>();

            // The completion handler calls Refresh, so synchronizations started anywhere in the
            // app reload this list.
            _app.OnSynchronizationStarted += OnSynchronizationStarted;
            _app.OnSynchronizationCompleted += OnSynchronizationCompleted;
        }

        private void ShowDraft()
        {
            PromptingForFinal = false;
            IsSelection = true;
        }

        /// <summary>
        /// With an org string, that location's employees go into the store text; without one, null
        /// is passed in their place.
        /// </summary>
        private void RefreshStoreInfo()
        {
            if (OrgString != null)
            {
                var employees = (List<AssessmentEmployee>)_assessmentService.GetAssessmentEmployeesByLocation(OrgString);
                StoreInfo = AssessmentLocation.RefreshStoreInfo(SelectedLocation, employees);
            }
            else
                StoreInfo = AssessmentLocation.RefreshStoreInfo(SelectedLocation, null);
        }

        Dictionary<string, int> _priorities;

        /// <summary>
        /// Rebuilds the counts from scratch. Example: No items with priorities High, High and
        /// empty, where only the first High and the empty one have a corrective action response
        /// saved, give {undefined: 1, High: 1}.
        /// </summary>
        private void CollatePriorityByDefinitions(IList<ChecklistItem> draftItems)
        {
            Priorities = new Dictionary<string, int>();

            // The "undefined" key is added with zero first, so it exists before any item without a
            // priority is counted against it.
            string defaultItem = undef;
            Priorities.Add(defaultItem, 0);

            var priority = string.Empty;
            foreach (var item in draftItems)
            {
                // An empty-string priority is counted under "undefined" as well.
                priority = string.IsNullOrEmpty(item?.Priority) ? defaultItem : item.Priority;
                if (!string.IsNullOrEmpty(priority) && !Priorities.ContainsKey(priority))
                {
                    Priorities.Add(priority, 0);
                }

                // An item counts only when its last entry, looked up by question, assessment and
                // organization, has a non-empty corrective action response; a missing entry counts
                // nothing, but the priority key is still added with zero.
                if (!string.IsNullOrEmpty(_assessmentService.GetAssessmentItemEntry(item.QuestionStringId, item.AssessmentStringId, item.Organization)?.CorrectiveActionResponse))
                {
                    Priorities[priority]++;
                }
            }
        }

        public Dictionary<string, int> Priorities
        {
            get { return _priorities; }
            set
            {
                _priorities = value;
                OnPropertyChanged("Priorities");
            }
        }

        string _prioritySpan;
        public string PrioritySpan
        {
            get { return _prioritySpan; }
            set
            {
                _prioritySpan = value;
                OnPropertyChanged("PrioritySpan");
            }
        }

        string _summaryAlias;
        public string SummaryAlias
        {
            get { return _summaryAlias; }
            set
            {
                _summaryAlias = value;
                OnPropertyChanged("SummaryAlias");
            }
        }

        string _failedQuestions;
        public string FailedQuestions
        {
            get { return _failedQuestions; }
            set
            {
                _failedQuestions = value;
                OnPropertyChanged("FailedQuestions");
            }
        }

        /// <summary>
        /// Reads Priorities as the last Refresh left it, so it must run after Refresh, which is the
        /// order Init uses.
        /// </summary>
        public void RefreshPriorities()
        {
            PrioritySpan = string.Empty;

            // Uses the QUESTIONS alias in the label when there is one, e.g. an alias of "Checks"
            // gives "Failed Checks:".
            FailedQuestions = (_assessmentService.GetAlias(AliasKey.QUESTIONS) != null)
                ? "Failed " + _assessmentService.GetAlias(AliasKey.QUESTIONS) + ":"
                : "Failed Questions:";

            if (Priorities != null && Priorities.Count > 0)
            {
                var prioritySpan = string.Empty;

                foreach (var key in Priorities.Keys)
                {
                    // Real priorities are listed even at zero, but the "undefined" line appears
                    // only when its count is at least 1. Example: {undefined: 0, High: 2, Low: 0}
                    // gives "High: 2\nLow: 0\n".
                    if (key != undef || Priorities[key] >= 1)
                    {
                        prioritySpan += string.Format("{0}: {1}\n", key, Priorities[key]);
                    }
                }

                // PrioritySpan was emptied at the top, so this append replaces any earlier text.
                PrioritySpan += prioritySpan;
            }
        }

        /// <summary>
        /// Key for items without a priority. As a field initializer it is set before the
        /// constructor body runs, so it is ready before any collation.
        /// </summary>
        string undef = "undefined";

        /// <summary>
        /// The order matters. The id, location and org string are stored first because Refresh and
        /// RefreshStoreInfo query with them, and Refresh must come before RefreshPriorities because
        /// it collates Priorities.
        /// </summary>
        public void Init(string assessmentStringId, string orgString)
        {
            AssessmentStringId = assessmentStringId;

            SelectedLocation = _assessmentService.GetLocation(orgString);
            OrgString = orgString;

            ShowDraft();
            Refresh();
            RefreshPriorities();
            Show();
        }

        /// <summary>
        /// Reentrancy flag that makes a sync-triggered Refresh skip while a refresh is already
        /// running. It is reset in a finally block, so an exception does not block later refreshes.
        /// </summary>
        bool isRefreshing { get; set; }
        /// <summary>
        /// Builds the summary in status order and then wraps the items for display. It skips if a
        /// refresh is already running; the finally block resets the flag even on an early return or
        /// an exception.
        /// </summary>
        public void Refresh()
        {
            if (isRefreshing)
            {
                Logger.Info("Draft Summary construction already in progress...");
                return;
            }

            isRefreshing = true;
            try
            {

            Logger.Info("Loading Assessment Draft Summary...");

            SummaryAlias = _assessmentService?.GetAlias(AliasKey.SUMMARY) ?? "Assessment Summary";

            RefreshStoreInfo();

            // New lists replace the old ones rather than being cleared, so a view still holding
            // the previous list does not see it change partway through.
            AssessmentDraft = new List<ChecklistItemPresenter>();
            AssessmentDraftItems = new List<ChecklistItem>();

            // The order of these four queries (No, skipped, N/A, Yes) is the order the items are
            // shown in.
            IList<ChecklistItem> noDraft = _assessmentService.GetAssessmentSummaryDraftNo(AssessmentStringId, OrgString);
            if (noDraft.Any())
            {
                foreach (var item in noDraft)
                {
                    AssessmentDraftItems.Add(item);
                }
            }

            IList<ChecklistItem> skipped = _assessmentService.GetAssessmentSummaryDraftSkipped(AssessmentStringId, OrgString);
            if (skipped.Any())
            {
                foreach (var item in skipped)
                {
                    AssessmentDraftItems.Add(item);
                }
            }

            IList<ChecklistItem> NA = _assessmentService.GetAssessmentSummaryDraftNA(AssessmentStringId, OrgString);
            if (NA.Any())
            {
                foreach (var item in NA)
                {
                    AssessmentDraftItems.Add(item);
                }
            }

            IList<ChecklistItem> yes = _assessmentService.GetAssessmentSummaryDraftYes(AssessmentStringId, OrgString);
            if (yes.Any())
            {
                foreach (var item in yes)
                {
                    AssessmentDraftItems.Add(item);
                }
            }

            if (AssessmentDraftItems == null)
            {
                Logger.Warn("Refreshing unable to load draft summary");
                return;
            }

            // Only the No items are collated, so Priorities counts corrective actions on failed
            // items alone.
            CollatePriorityByDefinitions(noDraft);
            _englishChecklistName = "AssessmentDraft";

            Logger.Info($"Draft has {AssessmentDraftItems.Count} items.");

            foreach (var item in AssessmentDraftItems)
            {
                // The last saved entry is looked up by item id with true as the second argument.
                // When no entry exists, AddPhoto and AddText become null. The item objects are
                // changed in place before they are wrapped.
                var lastEntry = _assessmentService.GetLastSavedAssessmentEntry(item.Id, true);
                item.AddPhoto = lastEntry?.AddPhoto;
                item.AddText = lastEntry?.AddText;
                var summaryItem = new ChecklistItemPresenter(item);
                AssessmentDraft.Add(summaryItem);
            }

            // Touch runs only after every presenter has been built and added.
            if (AssessmentDraft != null && AssessmentDraft.Count > 0)
            {
                foreach (var item in AssessmentDraft)
                {
                    item.Touch();
                }
            }

            // Returns to list mode and announces everything, so a refresh also closes an open
            // final prompt.
            ShowDraft();
            Show();
            }
            finally
            {
                isRefreshing = false;
            }
        }

        /// <summary>
        /// IsSynchronizing and StatusMessage are auto-properties, so their notifications are raised
        /// by hand after each assignment.
        /// </summary>
        private void OnSynchronizationStarted(object sender = null)
        {
            // Reset and show the loading modal
            IsBusy = true;
            IsSynchronizing = true;
            OnPropertyChanged("IsSynchronizing");
            StatusMessage = "Synchronizing data";
            OnPropertyChanged("StatusMessage");
        }

        /// <summary>
        /// If a Refresh is already running when this fires, the reload below is skipped and the
        /// current list stays.
        /// </summary>
        private void OnSynchronizationCompleted()
        {
            // Let the user know the synchronize was complete
            StatusMessage = "Synchronize complete.";
            OnPropertyChanged("StatusMessage");

            // Hide the synchronization modal
            IsSynchronizing = false;
            OnPropertyChanged("IsSynchronizing");

            // Reload the list
            Refresh();

            // Reset the status and close the modal
            IsBusy = false;
        }

        /// <summary>
        /// Only items with status No open the corrective-action prompt. Null items and items with
        /// any other status clear the selection instead.
        /// </summary>
        public async void ItemSelected(ChecklistItemPresenter item)
        {
            if (item != null && item.Status == ChecklistItemStatus.No)
            {
                // The event gets the item under the presenter along with that item's current
                // value.
                OnPromptForCorrectiveAction?.Invoke(this, new ActionArgs(item.ChecklistItem, item.ChecklistItem.Value));
            }
            else
            {
                Logger.Info("Item is not valid for selection");
                ClearSelection();
                Show();
            }
        }

        /// <summary>
        /// Switches to prompt mode and hides the list. UserInput is seeded from
        /// _lastEntryCustomText only when that text is not blank.
        /// </summary>
        protected async Task Final()
        {
            Logger.Info("Prompting user for final confirmation...");

            if (!string.IsNullOrWhiteSpace(_lastEntryCustomText))
            {
                Logger.Info("Pre-populating with text from last entry...");
                UserInput = _lastEntryCustomText;
            }

            PromptingForFinal = true;
            IsSelection = false;

            Show();
        }

        protected async Task Save()
        {
            Logger.Info("Savin' Infos");
            // Records progress stamped with network time and the typed UserInput, then goes back
            // to the list.
            _assessmentService.UpdateAssessmentProgress(AssessmentStringId, OrgString, _timeService.NetworkTime, null, UserInput, true);

            ShowDraft();
            Show();
        }

        /// <summary>
        /// Shows the loading dialog, then pushes assessment data for OrgString and then logs. The
        /// two sync settings are written only if both pushes succeed. A failure is logged, and the
        /// dialog is hidden in finally either way.
        /// </summary>
        private async Task Sync()
        {
            Logger.Info("Started full sync (in foreground).");

            try
            {
                _dialogService.ShowLoading(AppResources.Syncing);

                await _maintenanceService.PushAssessmentData(OrgString);

                Logger.Info("Pushing logs...");
                await _maintenanceService.PushLogs();
                Settings.AddOrUpdate("LastAssessmentSyncDateTime", TimeHelper.Now);
                Settings.AddOrUpdate("AssessmentSyncNeeded", false);

                // Refresh collates Priorities again, but PrioritySpan changes only when
                // RefreshPriorities is called.
                Refresh();
            }
            catch (Exception e)
            {
                Logger.Error($"Error occurred while doing a full sync after assessment completion. {e.Message}");
            }
            finally
            {

                _dialogService.HideLoading();
            }
        }

        /// <summary>
        /// Leaves UserInput as typed, so opening the prompt again shows the same text unless
        /// _lastEntryCustomText overrides it.
        /// </summary>
        protected async Task Cancel()
        {
            Logger.Info("User canceled input modal");
            ShowDraft();
            Show();
        }

        /// <summary>
        /// Raises every bound name in one call after a state change, including names whose
        /// properties don't notify on their own, such as StoreInfo and AssessmentDraft.
        /// </summary>
        public void Show()
        {
            OnPropertyChanged("Location");
            OnPropertyChanged("StoreInfo");
            OnPropertyChanged("UserInput");
            OnPropertyChanged("PromptingForFinal");
            OnPropertyChanged("CriticalText");
            OnPropertyChanged("NonCriticalText");
            OnPropertyChanged("AssessmentDraft");
        }

        /// <summary>
        /// Empties SelectedItem and raises the "SelectedAssessment" notification.
        /// </summary>
        public void ClearSelection()
        {
            SelectedItem = null;
            OnPropertyChanged("SelectedAssessment");
        }

        /// <summary>
        /// Leaves the corrective-action screen by calling PopPage with false.
        /// </summary>
        public void ClearCA()
        {
            this.PopPage(false);
        }
    }
}
