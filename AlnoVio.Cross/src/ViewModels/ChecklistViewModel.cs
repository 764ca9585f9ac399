/*
 * Loads one checklist by id into ordered item presenters and drives its completion. Init stores
 * the id, asks for a token refresh, may stop Bluetooth, clears the probe-selection flag and calls
 * Refresh. Refresh reads the checklist and its items, optionally hides in-spec items, and starts a
 * probe refresh when any remaining item is a probe. CompleteCommand runs Complete, which may ask
 * for confirmation, marks the checklist completed, pushes data and may pull fresh definitions
 * through FullSyncOnStaleCompletion. Finally it raises OnChecklistCompleted. Both Refresh
 * overloads do nothing while the ChecklistUpkeepInProgress setting is true.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Presenters;
using AlnoVio.Logging;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Data;
using AlnoVio.Core.Resources;
using Xamarin.Forms;
using AlnoVio.Cross.Services;

namespace AlnoVio.Cross.ViewModels
{
    public class ChecklistViewModel : BaseProbeSelectionViewModel<int>
    {
        readonly IChecklistService _checklistService;
        readonly IMaintenanceService _maintenanceService;
        readonly IBluetoothService _bluetoothService;
        readonly ITimeService _timeService;
        readonly IDeviceInfoService _deviceInfoService;
        readonly IBackgroundService _backgroundService;
        readonly ILocalizationService _localizationService;
        readonly ISettingsService _settingsService;
        readonly IApiDataService _apiDataService;
        /// <summary>
        /// Both fields are set in Refresh and used only in log text, so the English name is logged
        /// even on devices set to other languages.
        /// </summary>
        bool _isEnglish;
        string _englishChecklistName;

        public event ChecklistCompleted OnChecklistCompleted;

        public Checklist Checklist
        {
            get => _checklist;
            // ProgressPercentage and NameAndProgress are derived from Checklist, and CanComplete
            // reads Checklist.IsStarted, so every assignment re-notifies them and re-evaluates the
            // command.
            set
            {
                _checklist = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ProgressPercentage));
                OnPropertyChanged(nameof(NameAndProgress));
                CompleteCommand.ChangeCanExecute();
            }
        }

        public string NameAndProgress => Checklist == null ? string.Empty : Checklist.Name;

        public Boolean IsChecklistExpired
        {
            get
            {
                // Expiry is judged against the time service's network time, not the device clock.
                var time = _timeService.NetworkTime;
                return Checklist?.IsPast(time) ?? false;
            }
        }

        public bool IsReusable
        {
            get => _isReusable;
            set
            {
                _isReusable = value;
                OnPropertyChanged();
            }
        }

        public bool IsProbeRequired
        {
            get => _isProbeRequired;
            set
            {
                _isProbeRequired = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The result is 0 when no checklist is loaded or its percentage is null, so it is never
        /// null.
        /// </summary>
        public int? ProgressPercentage => Checklist?.ProgressPercentage ?? 0;

        /// <summary>
        /// This stays 0 until Init runs, and Refresh treats any value of 0 or below as nothing to
        /// load.
        /// </summary>
        int ChecklistId { get; set; }
        public ObservableCollection<ChecklistItemPresenter> ChecklistItems { get; set; } = new ObservableCollection<ChecklistItemPresenter>();
        Checklist _checklist;
        bool _isReusable;
        bool _isProbeRequired;

        public ChecklistViewModel(ISettingsService settingsService,
                                  IChecklistService checklistService,
                                  IMaintenanceService maintenanceService,
                                  IBluetoothService bluetoothService,
                                  ITimeService timeService,
                                  IDeviceInfoService deviceInfoService,
                                  IBackgroundService backgroundService,
                                  ILocalizationService localizationService,
                                  IDialogService dialogService,
                                  IApiDataService apiDataService)
            : base(settingsService,
                   bluetoothService,
                   dialogService)
        {
            _checklistService = checklistService;
            _maintenanceService = maintenanceService;
            _bluetoothService = bluetoothService;
            _timeService = timeService;
            _deviceInfoService = deviceInfoService;
            _backgroundService = backgroundService;
            _localizationService = localizationService;
            _settingsService = settingsService;
            _apiDataService = apiDataService;
        }

        public override void Init(int checklistId)
        {
            ChecklistId = checklistId;

            Logger.Info("Refreshing Tokens!");
            _apiDataService.RefreshTokens(false, false);

            // The Bluetooth service is stopped only when the selected probe's name contains TMW012BT.
            if(_bluetoothService?.SelectedProbe?.Name != null && 
               _bluetoothService.SelectedProbe.Name.Contains("TMW012BT"))
            {
                _bluetoothService.Stop();
            }

            // The ProbeSelectionActive setting is cleared before the checklist loads.
            _settingsService?.AddOrUpdate("ProbeSelectionActive", false);

            Refresh();
        }

        public void Refresh()
        {
            if(ChecklistId <= 0) return;

            // Refresh returns while upkeep runs and leaves the previous state in place, so it must
            // be called again after upkeep ends.
            if (_settingsService.GetBool("ChecklistUpkeepInProgress", false))
            {
                Logger.Info("Checklists refreshing! Cannot initialize yet...");
                return;
            }

            Logger.Info($"Loading checklist {ChecklistId}...");
            Checklist = _checklistService.GetChecklist(ChecklistId);

            // Returning here leaves ChecklistItems as the previous load left it.
            if (Checklist == null)
            {
                Logger.Warn($"Refreshing checklist resulted in Checklist being set to NULL. Unable to load checklist {ChecklistId}");
                return;
            }

            _englishChecklistName = Checklist.Name;
            var dataLocale = _localizationService?.DataLocale;
            // Only the exact values "en" and "en-US" count as English. For example, "en-GB" or a
            // null locale goes through the localized lookup below.
            _isEnglish = dataLocale == "en" || dataLocale == "en-US";
            if(!_isEnglish)
            {
                // If the localized value is null, the local name is used. For example, "Liste"
                // gives "Liste (English: Liste)".
                var englishName = _checklistService.GetChecklistNameLocalized(Checklist.DefinitionId, "en").Value ?? Checklist.Name;
                _englishChecklistName = Checklist.Name + " (English: " + englishName + ")";
            }

            Logger.Info($"Loaded checklist {Checklist.Id} '{_englishChecklistName}'.");

            var items = _checklistService.GetChecklistItems(Checklist.Id);
            Logger.Info($"Checklist has {items.Count()} items.");

            // A non-null HideInSpec on the checklist overrides the ListViewNoShowInSpec setting,
            // which defaults to false.
            var hideInSpecItems = Checklist.HideInSpec ?? Settings.GetBool("ListViewNoShowInSpec", false);
            Logger.Info($"Hide in spec items: {hideInSpecItems}");
            if(hideInSpecItems)
            {
                // The filter is lazy, so Count here and the Any below each enumerate the sequence
                // again.
                items = items.Where(i => !i.CompleteInSpec);
                Logger.Info($"Checklist items (in spec removed): {items.Count()}");
            }

            // The collection is cleared and rebuilt, so bound views get a reset followed by one
            // add per item.
            ChecklistItems.Clear();

            // Presenters are added in ascending Location order, whatever order the service
            // returns.
            foreach (var checklistItem in items.OrderBy(i => i.Location))
            {
                var item = new ChecklistItemPresenter(checklistItem);
                ChecklistItems.Add(item);
            }

            IsReusable = Checklist?.IsReusable ?? false;

            OnPropertyChanged(nameof(ChecklistItems));
            OnPropertyChanged(nameof(ProgressPercentage));
            OnPropertyChanged("Name");
            OnPropertyChanged(nameof(IsReusable));

            // This checks the possibly filtered items, so a probe item hidden because it is
            // complete in spec does not make the checklist require a probe.
            IsProbeRequired = items.Any(x => x.Type == ChecklistItemType.Probe);
            var probeColor = Checklist?.ProbeColor;
            if (IsProbeRequired)
            {
                Logger.Info("Checklist requires probe.");
                LogNetworkName();
                if (!string.IsNullOrWhiteSpace(probeColor))
                {
                    Logger.Info("Checklist specifies using " + ColorsHelper.GetColorNameForHex(probeColor) + " probe.");
                    Logger.Info($"Probe colors allowed: {Settings.GetBool("ProbeColorsAllowed", false)}; Probe colors turned on: {Settings.GetBool("UseProbeColors", false)}");
                }
                // The probe refresh is not awaited, so Refresh returns before the probe list is
                // updated.
                RefreshProbes(probeColor).FireAndForgetSafeAsync(this);
            }
        }

        /// <summary>
        /// Swaps the matching presenter's item for a fresh copy from the service. The id must
        /// belong to a presenter now in ChecklistItems; otherwise FirstOrDefault yields null and
        /// the assignment throws.
        /// </summary>
        public void Refresh(int checklistItemId)
        {
            if (_settingsService.GetBool("ChecklistUpkeepInProgress", false))
            {
                Logger.Info("Checklists refreshing! Cannot initialize yet...");
                return;
            }

            ChecklistItems.Where(i => i.ChecklistItem.Id == checklistItemId).FirstOrDefault().ChecklistItem = _checklistService.GetChecklistItem(checklistItemId);
        }

        /// <summary>
        /// Confirmation is asked only for a started, unfinished checklist, and only while
        /// ListBehaviorConfirmWhenIncomplete is true, which is its default.
        /// </summary>
        public bool RequiresConfirmationToClose =>
            Checklist != null &&
            Checklist.IsStarted &&
            !Checklist.IsCompleted &&
            Settings.GetBool("ListBehaviorConfirmWhenIncomplete", true);

        protected override void OnIsBusyChanged()
        {
            base.OnIsBusyChanged();

            // CanComplete reads IsBusy, so every busy change must re-evaluate the command.
            CompleteCommand?.ChangeCanExecute();
        }

        AsyncCommand _completeCommand;
        /// <summary>
        /// The command is created on first access and reused after that.
        /// </summary>
        public AsyncCommand CompleteCommand => _completeCommand ?? (_completeCommand = new AsyncCommand(Complete, CanComplete, this));
        bool CanComplete() => !IsBusy && Checklist != null && Checklist.IsStarted;
        async Task Complete()
        {
            // IsBusy is set before the first await, so a second call while one is running returns
            // here.
            if(IsBusy) return;

            Logger.Info($"[ChecklistVM::Complete()] Completing checklist...");
            if(Checklist == null)
            {
                Logger.Warn($"[ChecklistVM::Complete()] Cannot complete checklist - Checklist is null.");
                return;
            }

            if(_checklistService == null)
            {
                Logger.Warn($"[ChecklistVM::Complete()] Cannot complete checklist - _checklistService is null.");
                return;
            }

            IsBusy = true;

            try
            {
                var proceed = true;
                // proceed stays true when no confirmation is needed. Answering No skips
                // completion, but ChecklistsAreStale is still set after the try.
                if (RequiresConfirmationToClose)
                {
                    proceed = await DialogService.DisplayConfirmAsync(AppResources.IncompleteListMessage,
                                                                  AppResources.IncompleteListTitle,
                                                                  AppResources.YesButtonLabel,
                                                                  AppResources.NoButtonLabel);
                }
                if (Checklist.IsStarted && proceed)
                {
                    _checklistService.SetCompleted(Checklist);
                    Logger.Info($"[ChecklistVM::Complete()] Checklist completed: {_englishChecklistName} (Id={Checklist.Id})");

                    if (_checklistService.IsChecklistSyncNeeded(Checklist.Id, false))
                    {
                        //if api is up
                        if (await _deviceInfoService.IsApiReachable(null))
                        {
                            DialogService.ShowLoading(AppResources.Syncing);
                            await _maintenanceService?.PushChecklistDataAndLogs();
                            // HideLoading is also called in finally, so the loading overlay closes
                            // even if the push throws.
                            DialogService.HideLoading();

                            if (!Settings.DidFullSyncToday)
                            {
                                Logger.Info("[ChecklistVM::Complete()] Full sync has not run today - running full sync (in background).");
                                // FullSync is not awaited here, so completion goes on while the
                                // full sync runs.
                                _backgroundService.FullSync();
                            }                            
                        }
                        else
                        {
                            Logger.Info("[ChecklistVM::Complete()] API is not reachable - skipping checklist sync, alerting user...");
                            await DialogService.DisplayAlertAsync(AppResources.CompletedNotConnected, null, AppResources.OkButtonLabel);
                        }
                    }
                    else
                    {
                        Logger.Info("[ChecklistVM::Complete()] Checklist has no unsynced items - skipping checklist sync...");
                    }

                    // The definition check runs whether or not the sync above ran or could reach
                    // the API.
                    if(await _checklistService.IsChecklistDefinitionUpdateNeeded())
                    {
                        Logger.Info($"[ChecklistVM::Complete()] Checklist Definitions are stale after completing list push, pulling fresh defs.... ");
                        await FullSyncOnStaleCompletion();
                    }

                    // The event is raised only on this path. An exception or a declined
                    // confirmation skips it.
                    OnChecklistCompleted?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[ChecklistVM::Complete()] Error occurred completing and saving checklist. {ex.Message}");
            }
            finally
            {
                // Whatever happened in the try, the overlay closes and IsBusy is cleared, which
                // re-enables the command through OnIsBusyChanged.
                DialogService.HideLoading();
                IsBusy = false;
            }

            // This runs after every call that got past the early returns above, including failed
            // and declined ones.
            _settingsService.AddOrUpdate("ChecklistsAreStale", true);
        }

        /// <summary>
        /// Always returns true, because errors are logged and not rethrown.
        /// </summary>
        async Task<bool> FullSyncOnStaleCompletion()
        {
            try
            {
                DialogService.ShowLoading(AppResources.Syncing);
                // Notifications are cancelled first and rescheduled only after a reachable sync.
                // When the API is unreachable or a sync is already running, they stay cancelled.
                _maintenanceService.CancelNotifications();

                //check to see if we are already syncing in the background.
                var app = Xamarin.Forms.Application.Current as App;
                // If a sync is already running, this pass is skipped so two syncs do not overlap.
                if (!app.IsSyncing)
                {
                    //only do data sync (push / pull ) if the api is reachable
                    if (await _deviceInfoService.IsApiReachable(null))
                    {
                        // Local data is pushed before the pull, so completed results go up before
                        // fresh definitions come down.
                        await _maintenanceService.PushData();

                        //perform a sync cycle
                        await _maintenanceService.PullData(true);

                        //reschedule notifications
                        _maintenanceService.ScheduleNotifications();
                        Logger.Info("[FullSyncOnStaleCompletion()] Full sync completed.");

                        Logger.Info("[FullSyncOnStaleCompletion()] Pushing logs...");
                        await _maintenanceService.PushLogs();
                    }
                    else
                    {
                        Logger.Info("[FullSyncOnStaleCompletion()] API is not reachable - skipping checklist sync, alerting user...");
                        await DialogService.DisplayAlertAsync(AppResources.CompletedNotConnected, null, AppResources.OkButtonLabel);
                    }

                    // LastSyncDateTime is recorded whenever no other sync was running, even if the
                    // API was unreachable.
                    Settings.AddOrUpdate("LastSyncDateTime", TimeHelper.Now); //Get current LOCAL Date / time
                }
                else
                {
                    Logger.Warn($"[FullSyncOnStaleCompletion()]  - Already syncing, skipping for now...");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[FullSyncOnStaleCompletion()] Error occurred while doing a full sync after checklist completion. {ex.Message}");
            }
            finally
            {
                DialogService.HideLoading();
            }
            return true;
        }


        /// <summary>
        /// Logs the network name when one is known and the RSSI only for Wi-Fi. Null diagnostics
        /// log nothing.
        /// </summary>
        void LogNetworkName()
        {
            var diagnostics = _deviceInfoService.GetDeviceDiagnostics();
            var networkName = diagnostics?.NetworkName;
            var rssi = diagnostics?.ConnectionRssi;
            var rssiPercentage = diagnostics?.ConnectionRssiAsPercentage;
            if (!string.IsNullOrEmpty(networkName))
            {
                Logger.Info(string.Format(AppResources.NetworkNameFormat, networkName));
            }
            if (diagnostics?.IsConnectionWifi == true)
            {
                Logger.Info($"Wifi signal strength: RSSI {rssi} ({rssiPercentage}%)");
            }
        }
    }
}
