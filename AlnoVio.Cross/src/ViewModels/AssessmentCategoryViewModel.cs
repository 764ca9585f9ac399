/*
 * Backs a category-selection page for one assessment. Refresh loads the categories alias, then,
 * inside work handed to App.RunOnMainThread and under a lock, loads the assessment and its
 * categories by AssessmentIdString and wraps each category in a presenter together with the gap
 * between TimeHelper.Now and network time. AssessmentIdString and OrgIdString must be set before
 * Refresh, because both go to the assessment service and the presenters. The current choice lives
 * in SelectedCategory: Category_Selected sets it and ClearSelection empties it after every
 * refresh. IsAssessmentIncomplete asks the service for the completion percentage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Views;
using AlnoVio.Core;
using AlnoVio.Core.Helpers;
using AlnoVio.Logging;
using Xamarin.Forms;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services;
using AlnoVio.Core.Models;

namespace AlnoVio.Cross.ViewModels
{
    public class AssessmentCategoryViewModel : BaseViewModel
    {
        private readonly IApp _app;
        private readonly ITimeService _timeService;
        private readonly ISystemTimeService _systemTimeService;
        private readonly ICustomerInfoService _customerInfoService;
        private readonly IBackgroundService _bgService;
        private readonly IMaintenanceService _maintenanceService;
        private readonly IDialogService _dialogService;
        private readonly IAssessmentService _assessmentService;
        /// <summary>
        /// Taken only inside Refresh's RunOnMainThread work, around reading the service and
        /// building Categories, so two refreshes can't add into the same collection at once.
        /// </summary>
        private readonly object categoryLock = new object();

        public string StatusMessage { get; set; }
        private string _assignmentIdString;
        public string AssignmentIdString
        {
            get { return _assignmentIdString; }
            set { _assignmentIdString = value; }
        }

        private string _assessmentIdString;
        public string AssessmentIdString
        {
            get { return _assessmentIdString; }
            set { _assessmentIdString = value; }
        }

        private string _orgIdString;
        public string OrgIdString
        {
            get { return _orgIdString; }
            set { _orgIdString = value; }
        }

        private string _categoriesAlias;
        public string CategoriesAlias
        {
            get { return _categoriesAlias; }
            set
            {
                _categoriesAlias = value;
                OnPropertyChanged("CategoriesAlias");
            }
        }

        public AssessmentCategoryPresenter SelectedCategory { get; set; }

        public ObservableCollection<AssessmentCategoryPresenter> Categories { get; set; }

        private ICommand _refreshCommand;
        /// <summary>
        /// Created once on first access; the Command runs Refresh synchronously each time it fires.
        /// </summary>
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new Command(() => { Refresh(); }));

        private AsyncCommand _draftCommand;
        public IAsyncCommand DraftCommand => _draftCommand ?? (_draftCommand = new AsyncCommand(Draft, this));

        private AsyncCommand _backCommand;
        public IAsyncCommand BackCommand => _backCommand ?? (_backCommand = new AsyncCommand(Back, this));

        public AssessmentCategoryViewModel(ISettingsService settingsService
                                           , IApp app
                                           , ITimeService timeService
                                           , ISystemTimeService systemTimeService
                                           , ICustomerInfoService customerInfoService
                                           , IBackgroundService bgService
                                           , IMaintenanceService maintenanceService
                                           , IDialogService dialogService
                                           , IAssessmentService assessmentService) : base(settingsService)
        {
            _app = app;
            _timeService = timeService;
            _systemTimeService = systemTimeService;
            _customerInfoService = customerInfoService;
            _bgService = bgService;
            _maintenanceService = maintenanceService;
            _dialogService = dialogService;
            _assessmentService = assessmentService;
        }

        /// <summary>
        /// A null category is stored as given and only logged, so callers must check
        /// SelectedCategory before use.
        /// </summary>
        public void Category_Selected(AssessmentCategoryPresenter category)
        {
            // Select the category
            SelectedCategory = category;
            if (SelectedCategory == null)
            {
                Logger.Info("Something is wrong with the Category selected!");
            }
        }

        /// <summary>
        /// Announces the existing Categories again without reloading, so bindings re-read whatever
        /// collection is current.
        /// </summary>
        public void Show()
        {
            OnPropertyChanged("Categories");
        }

        public void Refresh()
        {
            Logger.Info("Refreshing Category selection page");

            // Falls back to "Categories" when the service is null or returns no alias.
            CategoriesAlias = _assessmentService?.GetAlias(AliasKey.CATEGORIES) ?? "Categories";

            // The list is rebuilt through App.RunOnMainThread; the "Categories" notification raised
            // inside that work announces the new collection.
            App.RunOnMainThread(() =>
            {
                // The offset is TimeHelper.Now minus network time; e.g. TimeHelper.Now 10:00:05
                // and network 10:00:00 give +5 seconds, and every presenter gets the same value.
                DateTime systemTimeNow = _timeService.NetworkTime;
                TimeSpan timespan = TimeHelper.Now - systemTimeNow;

                lock (categoryLock)
                {
                    IList<AssessmentCategory> categories = _assessmentService.GetAssessmentCategories(AssessmentIdString);
                    Core.Models.Assessment.Assessment assessment = _assessmentService.GetAssessmentByString(AssessmentIdString);
                    // A missing assessment or an empty category list leaves the previous
                    // Categories untouched; the return leaves only this lambda, so the selection
                    // is still cleared below.
                    if (assessment == null || categories.Count == 0)
                    {
                        Logger.Info("Assessment Categories not found! Blocking Refresh...");
                        return;
                    }

                    // Categories gets a new collection instead of clearing the old one, so bound
                    // views pick it up only through the "Categories" notification.
                    Categories = new ObservableCollection<AssessmentCategoryPresenter>();

                    foreach (AssessmentCategory assessmentCategory in categories)
                    {
                        AssessmentCategoryPresenter category = new AssessmentCategoryPresenter(assessment, OrgIdString, assessmentCategory, _assessmentService, timespan);
                        Categories.Add(category);
                    }
                }
                OnPropertyChanged("Categories");
            });

            // Runs on every refresh, including when the list was not rebuilt, so a stale selection
            // never outlives a reload.
            ClearSelection();
            OnPropertyChanged("Categories");
        }

        /// <summary>
        /// Anything above 99.0 percent counts as complete: 99.5 returns false, and exactly 99.0
        /// returns true (still incomplete).
        /// </summary>
        public bool IsAssessmentIncomplete()
        {
            var asmCompletion = _assessmentService?.GetAssessmentCompletionStatus(AssessmentIdString, OrgIdString);
            if (asmCompletion.PercentComplete > 99.0)
                return false;

            return true;
        }

        /// <summary>
        /// Only logs; backing this command with AsyncCommand makes it run like the other async page
        /// commands.
        /// </summary>
        private async Task Back()
        {
            Logger.Info("User pressed back button..");
        }

        /// <summary>
        /// Only logs.
        /// </summary>
        protected async Task Draft()
        {
            Logger.Info("Loading Draft Sumamry...");
        }

        /// <summary>
        /// Raises the notification by hand because SelectedCategory is an auto-property with no
        /// notifying setter.
        /// </summary>
        public void ClearSelection()
        {
            SelectedCategory = null;
            OnPropertyChanged("SelectedCategory");
        }
    }
}
