/*
 * Lists pending timed log tasks for a selection screen: Refresh loads them ordered by trigger
 * time, wraps each in a TimedLogTaskSummaryViewModel, and applies a localized name when one is
 * stored. It refreshes when authentication turns on and mirrors app synchronization events into
 * busy flags and a loading dialog. Sync pulls timed log definitions and pushes logs before
 * refreshing, while PollLogChanges only asks whether definitions need an update when the API is
 * reachable.
 */
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace AlnoVio.Cross.ViewModels
{
    public class TimedLogSelectionViewModel : BaseViewModel
    {
        /// <summary>
        /// The same buffer goes to each summary view model and to IsActive, so the list and the
        /// active check agree on when a task counts as active.
        /// </summary>
        private const int _activeStartBufferMinutes = 30;

        private readonly IApp _app;
        private readonly ITimeService _timeService;
        private readonly ITimedLogService _timedLogService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly ISettingsService _settingsService;
        private readonly IDialogService _dialogService;
        private readonly IMaintenanceService _maintenanceService;
        private bool _isSyncing;
        /// <summary>
        /// Reloaded on each Refresh and read by LocalizeName, so names reflect the stored
        /// translations at the time of the last refresh.
        /// </summary>
        private IEnumerable<LocalTimedLogName> _localTimedLogNames;
        private IRensaZaDatabase db;
        private ILocalizationService localizationService;

        public bool IsSynchronizing
        {
            get { return _isSyncing; }
            set { _isSyncing = value; OnPropertyChanged(nameof(IsSynchronizing)); }
        }

        public ObservableCollection<TimedLogTaskSummaryViewModel> TimedLogTasks { get; set; } = new ObservableCollection<TimedLogTaskSummaryViewModel>();

        public bool NoTimedLogs => !TimedLogTasks.Any();

        public TimedLogSelectionViewModel(ISettingsService settingsService, IApp app, ITimeService timeService,
            ITimedLogService timedLogService, IDeviceInfoService deviceInfoService) : base(settingsService)
        {
            _app = app;
            _timeService = timeService;
            _timedLogService = timedLogService;
            _deviceInfoService = deviceInfoService;
            // The settings service is resolved from the locator here, while the constructor
            // argument is handed to the base class.
            _settingsService = ServiceLocator.Current.Resolve<ISettingsService>();
            _dialogService = ServiceLocator.Current.Resolve<IDialogService>();
            _maintenanceService = ServiceLocator.Current.Resolve<IMaintenanceService>();
            localizationService = ServiceLocator.Current.Resolve<ILocalizationService>();
            db = ServiceLocator.Current?.Resolve<IRensaZaDatabase>();

            // The view model reacts to app-wide events: sync start and end toggle the busy state
            // and dialog, and a successful sign-in reloads the list.
            _app.OnSynchronizationStarted += OnSynchronizationStarted;
            _app.OnSynchronizationCompleted += OnSynchronizationCompleted;
            _app.OnAuthenticationChanged += App_OnAuthenticationChanged;
        }

        private void App_OnAuthenticationChanged(bool authenticated, bool userOrAccountChanged)
        {
            if (authenticated)
            {
                Refresh();
            }
        }

        public void Refresh()
        {
            AccountSettings accountSettings = Settings.GetAccountSettings(_deviceInfoService?.Platform) ?? new AccountSettings();
            // The list is skipped only when the tokens are invalid and the account settings are
            // not valid; either one holding is enough to proceed.
            if (!Settings.IsTokensValid() && accountSettings?.IsValid != true)
            {
                return;
            }

            // Clearing first means the list is empty, not stale, if loading fails below.
            TimedLogTasks.Clear();
            var timedLogs = _timedLogService.GetPendingTimedLogTasks().OrderBy(t => t.TriggerTime).ToList();
            _localTimedLogNames = db.LocalTimedLogNames.GetAll();

            try
            {
                foreach (var t in timedLogs)
                {
                    TimedLogTaskSummaryViewModel timedLogVM = new TimedLogTaskSummaryViewModel(t, _timeService.NetworkTime, Temperature.PreferredUnit, _activeStartBufferMinutes);
                    // LocalizeName also writes the localized name onto the task, and a null result
                    // keeps the task's existing name.
                    t.Name = LocalizeName(t) ?? t?.Name;
                    TimedLogTasks.Add(timedLogVM);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Issue encountered when assembling Timed Logs: {ex}");
            }

            OnPropertyChanged(nameof(NoTimedLogs));
        }


        /// <summary>
        /// Returns the name for the data locale, falling back to the English entry; if no entries
        /// are cached, the task's own name is returned unchanged.
        /// </summary>
        public string LocalizeName(TimedLogTask task)
        {
            if(task is null)
            {
                return null;
            }
            var name = task.Name;

            if (task != null && _localTimedLogNames?.Any() == true)
            {
                // With entries cached but none matching this definition, both lookups give null
                // and null is returned, which Refresh then replaces with the existing name.
                name = _localTimedLogNames?.FirstOrDefault(x => x.TimedLogDefinitionId == task.TimedLogDefinitionId && x.Locale == localizationService?.DataLocale)?.Value;
                if (string.IsNullOrEmpty(name))
                {
                    name = _localTimedLogNames?.FirstOrDefault(x => x.TimedLogDefinitionId == task.TimedLogDefinitionId && x.Locale == "en")?.Value;
                    if (!string.IsNullOrEmpty(name))
                    {
                        task.Name = name;
                    }
                }
                else
                {
                    task.Name = name;
                }
            }
            return name;
        }

        /// <summary>
        /// Returns false when the API is unreachable or any step throws, so callers only see true
        /// when the service reports that an update is needed.
        /// </summary>
        public async Task<bool> PollLogChanges()
        {
            bool timedLogUpdatesNeeded = false;
            
            try
            {
                if (await ServiceLocator.Current?.Resolve<IDeviceInfoService>()?.IsApiReachable(null) == true)
                {
                    timedLogUpdatesNeeded = await _timedLogService?.TimedLogDefinitionsNeedUpdate();
                }
                else
                {
                    Logger.Info("API not reachable! Skipping update for now...");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ListChange Polling failure: {ex}");
            }

            return timedLogUpdatesNeeded;
        }

        private void OnSynchronizationStarted(object sender = null)
        {
            IsBusy = true;
            IsSynchronizing = true;
            _dialogService.ShowLoading(AppResources.Syncing);
        }

        private void OnSynchronizationCompleted()
        {
            IsSynchronizing = false;
            IsBusy = false;
            _dialogService.HideLoading();
        }

        public async Task Sync()
        {
            // Refuses to start while a synchronization or another operation is already marked
            // busy.
            if (IsBusy || IsSynchronizing)
            {
                Logger.Info("Sync already in progress!");
                return;
            }
            Logger.Info("Started Timed Log sync");

            try
            {
                _dialogService.ShowLoading(AppResources.Updating);
                await _timedLogService?.PullTimedLogDefinitions();
                Logger.Info("Pushing logs...");
                await _maintenanceService.PushLogs();
                Refresh();
                return;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while doing a full sync after checklist completion. " + ex.Message);
                return;
            }
            finally
            {
                _dialogService.HideLoading();
            }
        }

        /// <summary>
        /// Uses network time with the shared buffer, matching the active state shown by the summary
        /// view models.
        /// </summary>
        public bool IsActive(TimedLogTask task)
        {
            DateTime dateTime = _timeService.NetworkTime;
            return task.IsActive(dateTime, _activeStartBufferMinutes);
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
