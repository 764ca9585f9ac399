/*
 * Drives the assessment location list page. Refresh stores the assessment and assignment ids, then
 * queues work on the main thread that pulls store status, pulls the location list again when
 * needed, and builds or updates the Locations presenters under listLock. A separate prompt mode is
 * switched on by PromptForText and off by Save and Cancel, through PromptingForInfo and
 * IsSelection. Show raises change notifications for properties whose setters raise none. StoreInfo
 * is only set in RefreshStoreInfo, which always reads SelectedLocation, so where selection is set
 * or cleared relative to that call decides the text it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using AlnoVio.Cross.Presenters;
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Contracts.Services;
using AssessmentService = AlnoVio.Core.Contracts.Services.IAssessmentService;

namespace AlnoVio.Cross.ViewModels
{
    public class AssessmentLocationViewModel : BaseViewModel
    {
        private readonly IApp _app;
        private readonly ITimeService _timeService;
        private readonly ISystemTimeService _systemTimeService;
        private readonly AlnoVio.Core.Services.IChecklistService _checklistService;
        private readonly IBluetoothService _bluetoothService;
        private readonly ICustomerInfoService _customerInfoService;
        private readonly IBackgroundService _bgService;
        private readonly IMaintenanceService _maintenanceService;
        private readonly IDialogService _dialogService;
#pragma warning disable CS0169
        private readonly AssessmentService _assessmentService;
        /// <summary>
        /// Holds the assignment id from the first Refresh call that supplied one, so later calls
        /// without arguments still pass the check in Refresh.
        /// </summary>
        private string AssignmentStringId;

        /// <summary>
        /// Network time of the last finished queued refresh. While it is null, the next refresh
        /// always pulls locations from the service again.
        /// </summary>
        private DateTime? _lastRefresh;
        /// <summary>
        /// Holds the latest assessment id given to Refresh, so a parameterless refresh such as
        /// RefreshCommand reuses it.
        /// </summary>
        private string AssessmentStringId;
        /// <summary>
        /// Written by Save. PromptForText only logs when it is non-blank and still clears
        /// UserInput.
        /// </summary>
        string _lastEntryCustomText;
        
        public AssessmentLocation SelectedLocation { get; set; }
        public string UserInput { get; set; }
        public string SelectedEmployee { get; set; }
        public string StatusMessage { get; set; }
        public bool IsSynchronizing { get; set; }
        string _storeInfo;
        /// <summary>
        /// The setter raises no notification; Show raises it after StoreInfo changes.
        /// </summary>
        public string StoreInfo
        {
            get => _storeInfo;
            set { _storeInfo = value; }
        }

        bool _promptForInfo;
        public bool PromptingForInfo
        {
            get => _promptForInfo;
            set 
            { 
                _promptForInfo = value; 
                OnPropertyChanged(nameof(PromptingForInfo));
            }
        }
        bool _loading;
        public bool Loading
        {
            get => _loading;
            set 
            { 
                _loading = value; 
                OnPropertyChanged(nameof(Loading));
            }
        }

        private bool _isSelection;
        public bool IsSelection
        {
            get => _isSelection;
            set
            {
                _isSelection = value;
                OnPropertyChanged(nameof(IsSelection));
            }
        }

        /// <summary>
        /// Employees, EmployeeManifest and AssessmentLocationsTitle have setters that raise no
        /// notification, so the view sees new values only after Show runs.
        /// </summary>
        Dictionary<string, AssessmentEmployee> _employees;
        public Dictionary<string, AssessmentEmployee> Employees 
        {
            get => _employees;
            set
            {
                _employees = value;
            }
        }

        List<string> _employeeManifest;
        public List<string> EmployeeManifest
        {
            get => _employeeManifest;
            set
            {
                _employeeManifest = value;
            }
        }

        string _assessmentLocationsTitle;
        public string AssessmentLocationsTitle 
        {
            get => _assessmentLocationsTitle;
            set
            {
                _assessmentLocationsTitle = value;
            }
        }

        /// <summary>
        /// Serialises building or updating Locations inside the work that Refresh queues on the
        /// main thread.
        /// </summary>
        private readonly object listLock = new object();

#pragma warning disable CS1591
        public System.Collections.ObjectModel.ObservableCollection<AssessmentLocationPresenter> Locations { get; set; }

        ICommand _refreshCommand;
        AsyncCommand _saveCommand;
        AsyncCommand _cancelCommand;
        public AssessmentLocationViewModel(ISettingsService settingsService, IApp app,
            ITimeService timeService, ISystemTimeService systemTimeService,
            AlnoVio.Core.Services.IChecklistService checklistService, IBluetoothService bluetoothService,
            ICustomerInfoService customerInfoService, IBackgroundService bgService,
            IMaintenanceService maintenanceService, IDialogService dialogService,
            AssessmentService assessmentService)
            : base(settingsService)
#pragma warning restore CS1591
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
            PromptingForInfo = false;
            IsSelection = true;
            // Builds the title from the service alias. For example, an alias of "Store" gives
            // "Store Locations".
            AssessmentLocationsTitle = _assessmentService.GetAlias(AliasKey.Location) + " Locations";

            // No location is selected yet, so the store info is computed from a null location and
            // no employees.
            RefreshStoreInfo();
            Loading = false;
            isRefreshing = false;
            StatusMessage = "Syncing Locations...";
        }

        /// <summary>
        /// With an org string, loads that location's employees and passes them, together with
        /// SelectedLocation, to AssessmentLocation.RefreshStoreInfo. Without one, it passes null
        /// employees. The cast expects the service to return a List.
        /// </summary>
        void RefreshStoreInfo(string orgString = null)
        {
            if(orgString != null)
            {
                var epz = (List<AssessmentEmployee>)_assessmentService.GetAssessmentEmployeesByLocation(orgString);
                StoreInfo = AssessmentLocation.RefreshStoreInfo(SelectedLocation, epz);
            }
            else
            {
                StoreInfo = AssessmentLocation.RefreshStoreInfo(SelectedLocation, null);
            }
        }

        /// <summary>
        /// Switches the page from location selection to the text prompt, starting with an empty
        /// input each time.
        /// </summary>
        public void PromptForText()
        {
            Logger.Info("Prompting user for text...");
            // Includes the selected location's employees in the store info. If nothing is
            // selected, the org string is null and the employees are skipped.
            RefreshStoreInfo(SelectedLocation?.Organization);
            if (!string.IsNullOrWhiteSpace(_lastEntryCustomText))
            {
                Logger.Info("Pre-populating with text from last entry...");
            }
            UserInput = string.Empty;
            PromptingForInfo = true;
            IsSelection = false;
            Show();
        }

        public void Show()
        {
            OnPropertyChanged(nameof(Locations));
            OnPropertyChanged(nameof(StoreInfo));
            OnPropertyChanged(nameof(Employees));
            OnPropertyChanged(nameof(EmployeeManifest));
            OnPropertyChanged("PromptingForInput");
            OnPropertyChanged(nameof(UserInput));
            OnPropertyChanged(nameof(AssessmentLocationsTitle));
        }

        /// <summary>
        /// Makes orgString the selected location and makes sure it has assessment items. The store
        /// info is refreshed without employees here.
        /// </summary>
        public async void Location_Selected(string orgString, string assessmentStringId)
        {
            Logger.Info($"Requesting location {orgString}...");
            var location = _assessmentService.GetLocation(orgString);
            SelectedLocation = location;
            RefreshStoreInfo();
            var items = _assessmentService.GetAssessmentItems(orgString, assessmentStringId);
            // For example, a location opened for the first time returns 0 items; the items are
            // created and then read again.
            if(items.Count < 1)
            {
                _assessmentService.CreateAssessmentItemsByLocation(orgString, assessmentStringId);
                items = _assessmentService.GetAssessmentItems(orgString, assessmentStringId);
                if (items == null)
                {
                    Logger.Info("AppResources.AssessmentLocationNotFound");
                }
            }

        }

        /// <summary>
        /// This is a plain flag, not a lock. It only guards against re-entry on the same thread,
        /// and it is cleared when the queued work finishes.
        /// </summary>
        bool isRefreshing { get; set; }
        /// <summary>
        /// Refreshes the location list for the current assessment. It returns at once while a
        /// refresh is running, and otherwise queues the heavy work on the main thread.
        /// </summary>
        public void Refresh(string orgString = null, string assessmentStringId = null, string assignmentStringId = null)
        {
            if (isRefreshing)
            {
                Logger.Info("Locations already building....");
                return;
            }
            isRefreshing = true;

            Logger.Info($"Refreshing assessment location page - locationId={orgString}");

            Loading = true;
            StatusMessage = "Syncing Locations...";

            // The two ids are merged in opposite directions. Assignment keeps the first non-null
            // value, while assessment takes the new argument when one is given. For example,
            // Refresh(null, "A1", "G1") followed by Refresh(null, "A2", "G2") leaves assignment
            // "G1" and assessment "A2".
            AssignmentStringId = AssignmentStringId ?? assignmentStringId;
            AssessmentStringId = assessmentStringId ?? AssessmentStringId;
            // Replaces the parameter, so the queued work uses the stored id even when this call
            // passed null.
            assessmentStringId = AssessmentStringId;

            // Cancels when no assignment id has ever been supplied, clearing the selection and
            // Loading first.
            if (string.IsNullOrEmpty(AssignmentStringId))
            {
                Logger.Info("Assignment is invalid - refresh canceled.");
                Loading = false;
                ClearSelection();
                OnPropertyChanged(nameof(Loading));
                OnPropertyChanged(nameof(Locations));
                return;
            }

            // The assessment is loaded before the work is queued and passed to PullStoreStatus.
            var ass = _assessmentService.GetAssessmentByString(assessmentStringId);
           

            // The work queued here may run after this method returns: Loading and isRefreshing
            // are reset at the end of that work, once the pull and rebuild finish; the prompt and
            // the selection are reset right away.
            App.RunOnMainThread(async () =>
            {
                // Get the current network date/time.
                var networkTime = _timeService.NetworkTime;
                // The difference between TimeHelper.Now and the network time is handed to every
                // presenter built below.
                var timeSinceLastUpdate = TimeHelper.Now - networkTime;
                // ConfigureAwait(true) resumes on the captured context, so the Locations changes
                // and notifications after this await continue there.
                await _assessmentService.PullStoreStatus(ass).ConfigureAwait(true);
                var data = (List<AssessmentLocation>)_assessmentService.GetAssessmentLocations(assessmentStringId);
                    
                // Locations are created again on the first refresh, when the network date has
                // changed since the last refresh, or when the service returned no locations. The
                // list in data is read again after this call, so newly created locations are
                // shown.
                if (!_lastRefresh.HasValue 
                    || _lastRefresh.Value.Date != networkTime.Date 
                    || data == null || data.Count == 0)
                {
                    await _assessmentService.PullAssessmentLocations(assessmentStringId).ConfigureAwait(true);
                    data = (List<AssessmentLocation>)_assessmentService.GetAssessmentLocations(assessmentStringId);
                }


                lock (listLock)
                {
                    // Presenters are created only while Locations is null or empty. Once it has
                    // entries, only their statuses are updated, so locations added by a later pull
                    // do not appear in the list.
                    if (Locations == null || Locations.Count == 0)
                    {
                        if (data != null && 0 < data.Count)
                        {
                            // Copies a non-empty list before the presenters are built from it.
                            data = data.ToList();
                        }

                        Locations = new System.Collections.ObjectModel.ObservableCollection<AssessmentLocationPresenter>();
                        foreach (var location in data)
                        {
                            Locations.Add(new AssessmentLocationPresenter(location, assessmentStringId, _assessmentService, timeSinceLastUpdate));
                        }

                        foreach (var item in Locations)
                        {
                            // Every presenter gets the status looked up for its own location.
                            item.LocationStatus = _assessmentService.GetAssessmentLocationStatus(assessmentStringId, item.OrganizationString);
                            item.Touch();

                            if (item.Status == ChecklistItemStatus.Completed)
                            {
                                Logger.Info("Location " + item.Name + " for Assessment "+ assessmentStringId + " is Completed");
                            }
                        }
                        OnPropertyChanged(nameof(Locations));
                    }
                    else
                    {
                        foreach (var item in Locations)
                        {
                            item.LocationStatus = _assessmentService.GetAssessmentLocationStatus(assessmentStringId, item.OrganizationString);
                            item.Touch();

                            if (item.Status == ChecklistItemStatus.Completed)
                            {
                                Logger.Info("Location " + item.Name + " for Assessment " + assessmentStringId + " is Completed");
                            }
                        }

                        // orgString is used only here, to refresh the one location the caller
                        // named.
                        if (orgString != null)
                        {
                            var currentLocation = Locations.FirstOrDefault(x => x.OrganizationString == orgString);
                            if (currentLocation == null)
                            {
                                Logger.Warn($"Unable to find location with ID={orgString} in Locations collection.");
                            }
                            // A location missing from the list is only logged as a warning; the
                            // null-conditional call skips it.
                            currentLocation?.Refresh(_assessmentService);
                            Logger.Info($"Refreshed location '{currentLocation?.Name}'.");
                        }
                    }
                }

                // Stores network time, not local time, so the next date comparison uses network
                // dates. For example, a refresh at 23:50 followed by one at 00:10 of the next day
                // pulls locations again.
                _lastRefresh = networkTime;

                Loading = false;
                isRefreshing = false;
                OnPropertyChanged(nameof(Loading));
                OnPropertyChanged(nameof(Locations));
            });

            PromptingForInfo = false;
            IsSelection = true;
            // Runs before ClearSelection, so the store info still reflects the location that was
            // selected when Refresh was called.
            RefreshStoreInfo();
            ClearSelection();
        }

        public void ClearSelection()
        {
            SelectedLocation = null;
            OnPropertyChanged(nameof(SelectedLocation));
        }

        /// <summary>
        /// Keeps the entered text for the next prompt and leaves IsSelection unchanged, unlike
        /// Cancel.
        /// </summary>
        protected async Task Save()
        {
            _lastEntryCustomText = UserInput;
            PromptingForInfo = false;
            Show();
        }

        /// <summary>
        /// Closes the prompt and returns to selection mode without storing UserInput.
        /// </summary>
        protected async Task Cancel()
        {
            Logger.Info("User canceled input modal");
            PromptingForInfo = false;
            IsSelection = true;
            Show();
        }

        /// <summary>
        /// Passes the id straight to the service and casts the result to a List.
        /// </summary>
        public List<AssessmentLocation> GetAssessmentLocations(string assignmentStringId)
        {
            return (List<AssessmentLocation>)_assessmentService.GetAssessmentLocations(assignmentStringId);
        }

        /// <summary>
        /// Looks up the assessment name for the alert text. The alert's task is not awaited, so the
        /// method returns before the user dismisses it.
        /// </summary>
        public void PopCompletedDialog(string assessmentStringId)
        {
            var ass = _assessmentService.GetAssessmentByString(assessmentStringId).Name;
            _dialogService.DisplayAlertAsync($"{ass} \n\nCompleted for this location!", "Assessment Complete", "OK");
        }

        /// <summary>
        /// Each command is created on first read and reused after that. RefreshCommand calls
        /// Refresh without arguments, so it depends on the ids stored by an earlier call.
        /// </summary>
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new Command(() => { Refresh(); }));
        public IAsyncCommand SaveCommand => _saveCommand ?? (_saveCommand = new AsyncCommand(Save, this));
        public IAsyncCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new AsyncCommand(Cancel, this));
    }
}
