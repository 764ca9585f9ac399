/*
 * Backs a page that lists assessments, keeps track of the one the user picked and loads that
 * assessment's locations. Refresh runs on a background task and reads assessments from the
 * assessment service, pulling from the server when nothing is stored or a reset is asked for, then
 * wraps each in a presenter sorted by name. NativeSynchronizationStarted and
 * NativeSynchronizationCompleted bracket the refresh so the view can show a busy state, and a
 * refresh is refused while one is marked as running. Selecting an assessment resolves its string
 * ID into AssignmentIdString, GetAssignment pulls locations for a string ID, and CanOpenAssessment
 * decides whether an assessment may be opened.
 */
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using static AlnoVio.Logging.Logger;

namespace AlnoVio.Cross.ViewModels
{
    public class AssessmentSelectionViewModel : BaseViewModel
    {
        readonly IApp _app;
        readonly ITimeService _timeService;
        readonly ISystemTimeService _systemTimeService;
        readonly IChecklistService _checklistService;
        readonly IBluetoothService _bluetoothService;
        readonly ICustomerInfoService _customerInfoService;
        readonly IBackgroundService _bgService;
        readonly IMaintenanceService _maintenanceService;
        readonly IDialogService _dialogService;
        readonly IAssessmentService _assessmentService;

        DateTime? _lastRefresh;
        private string _assignmentIdString;
        private string _storeInfo;
        private bool _promptForFinal;
        private string _lastEntryCustomText = null;
        private bool _isSelection;

        private string _assessmentsAlias;

        /// <summary>
        /// Holds the result of the most recent GetAssignment call.
        /// </summary>
        bool AssignmentLoaded;

        bool _useV3 => true;
        

        /// <summary>
        /// Its setter raises no change notification; NativeSynchronizationStarted and
        /// NativeSynchronizationCompleted raise it after changing the value.
        /// </summary>
        public bool IsSynchronizing { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// Raises no change notification, so the view only sees a new value after Show or another
        /// notification path runs.
        /// </summary>
        public string AssignmentIdString
        {
            get => _assignmentIdString;
            set
            {
                _assignmentIdString = value;
            }
        }
        public string StoreInfo
        {
            get => _storeInfo;
            set
            {
                _storeInfo = value;
            }
        }

        public bool PromptingForFinal
        {
            get => _promptForFinal;
            set
            {
                _promptForFinal = value;
                OnPropertyChanged("PromptingForFinal");
            }
        }

        public string UserInput { get; set; }
        public bool IsSelection
        {
            get => _isSelection;
            set
            {
                _isSelection = value;
                OnPropertyChanged("IsSelection");
            }
        }

        public string AssessmentsAlias
        {
            get => _assessmentsAlias;
            set
            {
                _assessmentsAlias = value;
                OnPropertyChanged("AssessmentsAlias");
            }
        }

        public AssessmentPresenter SelectedAssessment { get; set; }
        public ObservableCollection<AssessmentPresenter> Assessments { get; set; }

        /// <summary>
        /// Lets only one refresh at a time read the service and rebuild the Assessments collection.
        /// </summary>
        readonly object assessmentLock = new object();
        public AssessmentSelectionViewModel(
            ISettingsService settingsService,
            IApp app,
            ITimeService timeService,
            ISystemTimeService systemTimeService,
            IChecklistService checklistService,
            IBluetoothService bluetoothService,
            ICustomerInfoService customerInfoService,
            IBackgroundService bgService,
            IMaintenanceService maintenanceService,
            IDialogService dialogService,
            IAssessmentService assessmentService) : base(settingsService)
        {
            _app = app;
            _timeService = timeService;
            _systemTimeService = systemTimeService;
            _checklistService = checklistService;
            _bluetoothService = bluetoothService;
            _customerInfoService = customerInfoService;
            _bgService = bgService;
            _maintenanceService = maintenanceService;
            _dialogService = dialogService;
            _assessmentService = assessmentService;

            // Raises notifications for the initial values so a view bound early reads them.
            Show();

            StatusMessage = "Syncing Locations...";
        }

        /// <summary>
        /// Refresh passes 1 to show the server-check message; any other value, including the
        /// default 0, shows the location-sync message.
        /// </summary>
        public void NativeSynchronizationStarted(int syncCode = 0)
        {
            IsSynchronizing = true;
            if(syncCode == 1)
            {
                StatusMessage = "Checking Assessment Server...";
            }
            else
            {
                StatusMessage = "Syncing Locations...";
            }
            
            OnPropertyChanged("IsSynchronizing");
            OnPropertyChanged("StatusMessage");
        }

        /// <summary>
        /// Leaves StatusMessage unchanged and only re-announces it, so the view re-reads it
        /// together with IsSynchronizing being false.
        /// </summary>
        public void NativeSynchronizationCompleted()
        {
            IsSynchronizing = false;
            OnPropertyChanged("IsSynchronizing");
            OnPropertyChanged("StatusMessage");
        }

        /// <summary>
        /// Looks the assessment up by numeric ID first and falls back to the presenter's string ID;
        /// if both lookups miss, AssignmentIdString becomes null, and a null selection leaves its
        /// previous value in place.
        /// </summary>
        public void Assessment_Selected(AssessmentPresenter assessment)
        {
            SelectedAssessment = assessment;

            if(SelectedAssessment == null)
            {
                Logger.Info("Something is wrong with the Assessment selected!");
            }

            if (assessment != null)
            {
                AssignmentIdString = _assessmentService.GetAssessment(assessment.AssessmentId)?.AssessmentStringId;

                if (AssignmentIdString == null)
                {
                    AssignmentIdString = _assessmentService
                                              .GetAssessmentByString(assessment?.AssessmentStringId)?
                                              .AssessmentStringId;
                }
            }
            else
            {
                Logger.Info($"No Assessment entry found for this selection - Assignment cannot be sourced...");
            }
            
        }

        public void Show()
        {
            OnPropertyChanged("Location");
            OnPropertyChanged("StoreInfo");
            OnPropertyChanged("UserInput");
            OnPropertyChanged("PromptingForFinal");
            OnPropertyChanged("Assessments");
        }

        public async Task Refresh(bool reset = false)
        {
            // The check and the flag set in NativeSynchronizationStarted happen on the calling
            // thread, and a second call returns at once without waiting for the running refresh.
            if (IsSynchronizing)
            {
                Logger.Info("Sync already in progress...");
                return;

            }

            NativeSynchronizationStarted(1);

            Logger.Info($"Refreshing assessment selection page - reset={reset}");

            // Falls back to the literal "Assessments" when there is no service or it has no alias.
            AssessmentsAlias = _assessmentService?.GetAlias(AliasKey.Assessments) ?? "Assessments";

            try
            {
            await Task.Run(async () =>
            {
                DateTime input = _timeService.NetworkTime;
                // Local time minus network time; for example, a device clock at 10:05 against a
                // network time of 10:00 gives +5 minutes, which each presenter receives.
                TimeSpan networkOffset = TimeHelper.Now - input;
                
                lock (assessmentLock)
                {

                    IList<Assessment> assessments = _assessmentService.GetAssessments();
                    // Stored assessments are reused when there are any and no reset was asked for;
                    // otherwise the server is asked and SyncNeeded is set to true.
                    if (assessments != null && assessments.Count > 0 && !reset)
                    {
                        ServiceLocator.Current.Settings.AddOrUpdate("SyncNeeded", false);
                    }
                    else
                    {
                        ServiceLocator.Current.Settings.AddOrUpdate("SyncNeeded", true);
                        // Result blocks this worker thread, still holding the lock, until the pull
                        // finishes, and CreateAssessments runs only when the pull reports success,
                        // using the network date.
                        bool synced = _assessmentService.PullAssessments(true).Result;
                        
                        if (synced)
                        {
                           _assessmentService.CreateAssessments(input.Date);
                        }

                        // load the new locations 
                        assessments = _assessmentService.GetAssessments();

                    }

                    if (assessments == null || assessments.Count < 1)
                    {
                        Logger.Info("No assessments found!");
                    }
                    else
                    {
                        assessments = assessments?.OrderBy(l => l.Name).ToList();
                    }

                    // A new collection replaces the old one, and a bound view learns of it only
                    // through the "Assessments" notification that Show raises.
                    Assessments = new ObservableCollection<AssessmentPresenter>();

                    // A null list yields an empty collection rather than an exception.
                    foreach (var l in assessments ?? new List<Assessment>())
                    {
                        AssessmentPresenter p = new AssessmentPresenter(l, _assessmentService, networkOffset);
                        Assessments.Add(p);
                    }

                }
            });

            // Inside the try, so the selection is cleared only when the load finished without
            // throwing.
            ClearSelection();
            }
            finally
            {
                // Clears the busy flag even when the load throws, so later refreshes are not
                // turned away by the guard above.
                NativeSynchronizationCompleted();
            }

            // Runs only when no exception left the try block.
            Show();
            
        }

        /// <summary>
        /// The clock check comes first and wins over the active check; reason is null when the
        /// assessment is active, and the assessment must not be null because IsActive is read from
        /// it.
        /// </summary>
        public bool CanOpenAssessment(AssessmentPresenter assessment, out string reason)
        {
            string reasonString = null;

            if (!_systemTimeService.IsSystemTimeValid)
            {
                Logger.Warn("System clock is not valid. Unable to open assessment. User alerted.");
                reason = AppResources.ClockInvalidAssessmentAlert;
                return false;
            }

            if (!(assessment.IsActive))
            {
                reasonString = AppResources.AssessmentNotActive;
            }

            reason = reasonString;
            return (assessment.IsActive);
        }

        public void ClearSelection()
        {
            SelectedAssessment = null;
            OnPropertyChanged("SelectedAssessment");
        }

        IAsyncCommand _refreshCommand;
        /// <summary>
        /// Created once on first access and always refreshes with reset=true, which forces a server
        /// pull.
        /// </summary>
        public IAsyncCommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new AsyncCommand(() => Refresh(true)));

        /// <summary>
        /// Calls GetAssessmentLocations and discards its result, then awaits the location pull,
        /// resuming on the captured context; the outcome is stored in AssignmentLoaded and
        /// returned.
        /// </summary>
        public async Task<bool> GetAssignment(string mobileAssessmentIdString)
        {
            _assessmentService.GetAssessmentLocations(mobileAssessmentIdString);

            bool assignmentLoaded = await _assessmentService.PullAssessmentLocations(mobileAssessmentIdString).ConfigureAwait(true);

            return AssignmentLoaded = assignmentLoaded;
        }
    }
}
