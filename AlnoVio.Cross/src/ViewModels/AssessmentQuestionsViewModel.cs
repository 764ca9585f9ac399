/*
 * Shows the questions of one assessment for one location and an optional category. Init stores the
 * ids, loads the location, assessment, items and completion status, creates an empty
 * AssessmentItems collection and then calls Refresh. Refresh reloads the assessment and rebuilds
 * AssessmentItems as one ChecklistItemPresenter per item, while Refresh(int) swaps the checklist
 * item of a single presenter. Init must run first, because Refresh does nothing while
 * AssessmentStringId is null and it calls Clear and Add on AssessmentItems.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Logging;
using AlnoVio.Cross.Presenters;
using Xamarin.Essentials;
using Xamarin.Forms;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Contracts.Services;

namespace AlnoVio.Cross.ViewModels
{
    public class AssessmentQuestionsViewModel : BaseViewModel
    {
        private readonly IAssessmentService _assessmentService;
        private readonly IMaintenanceService _maintenanceService;
        private readonly ITimeService _timeService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IBackgroundService _backgroundService;
        private readonly IDialogService _dialogService;
        private readonly ILocalizationService _localizationService;

        private bool _isEnglish;
        private string _englishAssessmentName;
        private string _lastEntryCustomText;

#pragma warning disable CS0169
        private bool _isSelection;
        private Assessment _assessment;
#pragma warning restore CS0169

#pragma warning disable CS1591
        public string UserInput { get; set; }
#pragma warning restore CS1591

        /// <summary>
        /// These ids are set only by Init and are reused by both Refresh overloads.
        /// </summary>
        private string AssessmentStringId { get; set; }
        private string CategoryStringId { get; set; }
        private string OrgString { get; set; }
        private string ModStart { get; set; }
        public AssessmentLocation Location { get; set; }
        /// <summary>
        /// Set only in Init, and only when the assessment was found; CanComplete reads it.
        /// </summary>
        AssessmentCompletionStatus assStat { get; set; }

        public bool IsSelection
        {
            get => _isSelection;
            set
            {
                _isSelection = value;
                OnPropertyChanged(nameof(IsSelection));
            }
        }


        #region Properties
        public Assessment Assessment
        {
            get => _assessment;
            set
            {
                _assessment = value;
                OnPropertyChanged(nameof(Assessment));
                OnPropertyChanged(nameof(ProgressPercentage));
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// For example, the assessment "Safety" with the category name "Fire" gives "Safety -
        /// Fire". With no category id, or no category name, it gives "Safety".
        /// </summary>
        public string Name => Assessment is null ? string.Empty : (CategoryStringId is null || CategoryBrief is null) ? Assessment.Name : Assessment.Name + " - " + CategoryBrief;

        /// <summary>
        /// Gives 0 when there is no assessment or it has no percentage.
        /// </summary>
        public int? ProgressPercentage => Assessment?.ProgressPercentage ?? 0;
        public ChecklistItemPresenter SelectedItem { get; set; }
        #endregion


        #region Assessment Questions
        ObservableCollection<ChecklistItemPresenter> _assessmentItems;

        public ObservableCollection<ChecklistItemPresenter> AssessmentItems
        {
            get => _assessmentItems;
            set
            {
                _assessmentItems = value;
                OnPropertyChanged(nameof(AssessmentItems));
            }
        }

        string _storeInfo;
        public string StoreInfo
        {
            get => _storeInfo;
            set { _storeInfo = value; }
        }
        #endregion

        /// <summary>
        /// Asks the service for the category name on every read, and Name reads it each time.
        /// </summary>
        string CategoryBrief 
        { 
            get 
            {
                var ac = _assessmentService.GetAssessmentCategoryName(CategoryStringId);
                return ac;
            } 
        }
        /// <summary>
        /// Filled once by Init. Refresh builds the presenters from a new query and leaves this list
        /// as it was.
        /// </summary>
        public IList<ChecklistItem> Items = new List<ChecklistItem>();

        ICommand _refreshCommand;
        AsyncCommand _backCommand;
        public AssessmentQuestionsViewModel(ISettingsService settingsService,
                            IAssessmentService assessmentService, IMaintenanceService maintenanceService,
                            AlnoVio.Core.Services.IBluetoothService bluetoothService, ITimeService timeService,
                            IDeviceInfoService deviceInfoService, IBackgroundService backgroundService, ILocalizationService localizationService,
                            IDialogService dialogService)
                            : base(settingsService)
        {
            _assessmentService = assessmentService;
            _maintenanceService = maintenanceService;
            _timeService = timeService;
            _deviceInfoService = deviceInfoService;
            _backgroundService = backgroundService;
            _localizationService = localizationService;
            _dialogService = dialogService;
        }

        #region Init/Load/Refresh
        public void Init(string assessmentStringId, string orgString, string modStart, string categoryStringId)
        {
            AssessmentStringId = assessmentStringId;
            OrgString = orgString;
            ModStart = modStart;
            CategoryStringId = categoryStringId;
            Location = _assessmentService.GetLocation(orgString);
            Assessment = _assessmentService.GetAssessmentByString(assessmentStringId);
            Items = _assessmentService.GetAssessmentItems(orgString, assessmentStringId, categoryStringId);
            if (Assessment != null)
            {
                // A location that was not found passes a null organization to the status lookup.
                assStat = _assessmentService.GetAssessmentCompletionStatus(Assessment.AssessmentStringId, Location?.Organization);
              
            }
            // Must exist before Refresh, which clears it and adds to it.
            AssessmentItems = new ObservableCollection<ChecklistItemPresenter>();
            Refresh();
        }

        void RefreshStoreInfo()
        {
            StoreInfo = AssessmentLocation.RefreshStoreInfo(Location, null);
        }

        public void Refresh()
        {
            if (AssessmentStringId is null) { return; }

            Logger.Info("Loading assessment " + AssessmentStringId + "...");

            // Keeps the previously loaded assessment when the service returns null for the id.
            Assessment = _assessmentService.GetAssessmentByString(AssessmentStringId) ?? Assessment;

            if (Assessment is null)
            {
                Logger.Warn("Refreshing assessment resulted in Assessment being set to NULL. Unable to load assessment " + AssessmentStringId);
                return;
            }

            _englishAssessmentName = Assessment.Name;

            var locale = _localizationService?.DataLocale;
            // Only exact matches count. For example, "en-GB" or a null locale set _isEnglish to
            // false.
            _isEnglish = locale == "en" || locale == "en-US";

            Logger.Info($"Loaded assessment {Assessment.Id} '{_englishAssessmentName}'.");

            var items = _assessmentService.GetAssessmentItems(OrgString, AssessmentStringId, CategoryStringId);

            // Cleared before the empty check, so with no items the list shows empty, and the store
            // info and notifications below are skipped.
            AssessmentItems.Clear();

            if(items.Count < 1)
            {
                Logger.Warn("No items found in Assessment categories for Assessment " + AssessmentStringId);
                return;
            }
            #region Add Items to Modal Page
            foreach (var a in items)
            {
                var item = new ChecklistItemPresenter(a);

                AssessmentItems.Add(item);
            }
            #endregion

            RefreshStoreInfo();

            OnPropertyChanged(nameof(AssessmentItems));
            OnPropertyChanged(nameof(ProgressPercentage));
            OnPropertyChanged(nameof(Name));
        }

        /// <summary>
        /// Replaces the checklist item of the presenter with this id with a fresh copy from the
        /// service. The id must already be in AssessmentItems, because the result of FirstOrDefault
        /// is used without a null check.
        /// </summary>
        public void Refresh(int assessmentItemId)
        {
            AssessmentItems
                .Where(i => i.ChecklistItem.Id == assessmentItemId)
                .FirstOrDefault()
                .ChecklistItem = _assessmentService.GetAssessmentItem(assessmentItemId, Assessment.AssessmentStringId, OrgString);

            OnPropertyChanged(nameof(AssessmentItems));
            OnPropertyChanged(nameof(ProgressPercentage));
            OnPropertyChanged(nameof(Name));
        }
        protected override void OnIsBusyChanged()
        {
            base.OnIsBusyChanged();
        }

        /// <summary>
        /// Completion is allowed only when nothing is busy and the status loaded by Init shows the
        /// assessment as started.
        /// </summary>
        bool CanComplete()
        {
            return !IsBusy && assStat != null && assStat.IsStarted;
        }
        #endregion

        private async Task Back()
        {
            Logger.Info("User Returning to Category Selection...");
        }

        /// <summary>
        /// Raises notifications for Location, StoreInfo and UserInput, whose setters raise none.
        /// </summary>
        public void Show()
        {
            OnPropertyChanged(nameof(Location));
            OnPropertyChanged(nameof(StoreInfo));
            OnPropertyChanged(nameof(UserInput));
            OnPropertyChanged("PromptingForFinal");
        }

        /// <summary>
        /// Each command is created on first read; RefreshCommand runs the parameterless Refresh
        /// with the ids stored by Init.
        /// </summary>
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new Command(() => { Refresh(); }));
        public IAsyncCommand BackCommand => _backCommand ?? (_backCommand = new AsyncCommand(Back, this));

    }
}
