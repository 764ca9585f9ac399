/*
 * Backs the screen that starts a new timed log. It loads the available log definitions and
 * localizes their names, validates the user's choices and saves. On construction it reads the
 * locally stored translated names once. It then requests definitions asynchronously and localizes
 * each one through LocalizeName when they arrive. Save checks IsValid and starts the log through
 * the timed log service. It then pushes unsynchronized timed logs and maintenance logs before
 * signalling OnSaved. IsBusy guards Save against re-entry and drives the command's CanExecute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;

namespace AlnoVio.Cross.ViewModels
{
    public class TimedLogStartViewModel : BaseProbeSelectionViewModel<object>
    {
        private readonly ITimedLogService _timedLogService;
        private readonly IMaintenanceService _maintenanceService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// This snapshot is loaded once in the constructor, so translations added later are not
        /// seen by this instance.
        /// </summary>
        private IEnumerable<LocalTimedLogName> _localTimedLogNames;

        public string EmployeeName { get; set; }

        public string Comment { get; set; }

        public string ProductType { get; set; }

        public Temperature RecordedTemperature { get; set; }

        public TimedLogDefinition SelectedLog { get; set; }

        public IList<TimedLogDefinition> AvailableTimedLogs { get; set; } = new List<TimedLogDefinition>();

        private IRensaZaDatabase db;
        private ILocalizationService localizationService;

        public TimedLogStartViewModel(ISettingsService settingsService, 
                                ITimedLogService timedLogService,
                                IMaintenanceService maintenanceService,
                                IBluetoothService bluetoothService,
                                IDialogService dialogService) : base(settingsService, bluetoothService, dialogService)
        {
            _timedLogService = timedLogService;
            _maintenanceService = maintenanceService;
            _dialogService = dialogService;
            localizationService = Services.ServiceLocator.Current.Resolve<ILocalizationService>();
            // Both services are fetched from the global locator rather than injected. LocalizeName
            // tolerates a null localizationService because it only reads it through a
            // null-conditional access.
            db = Services.ServiceLocator.Current?.Resolve<IRensaZaDatabase>();

            // Definitions arrive asynchronously. The list is replaced, localized and change-notified
            // when the task completes, on the constructing thread's context when one exists.
            _localTimedLogNames = db.LocalTimedLogNames.GetAll();
            var scheduler = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;
            // The continuation reads t.Result, so it relies on the definitions task having
            // completed successfully.
            _timedLogService.GetTimedLogDefinitions().ContinueWith(t =>
            {
                AvailableTimedLogs = t.Result;
                foreach (var d in AvailableTimedLogs)
                {
                    // LocalizeName already writes the name when it finds a translation. The ??
                    // fallback keeps the original name when it returns null.
                    d.Name = LocalizeName(d) ?? d.Name;
                }
                OnPropertyChanged("AvailableTimedLogs");
            }, scheduler);
        }

        /// <summary>
        /// Lookup order: a row for this definition in the current DataLocale, then a row for "en".
        /// If no local names exist at all, the current name comes back untouched. If neither locale
        /// matches, the result is null or empty and log.Name is left as it was. When a translation
        /// is found it overwrites log.Name as well as being returned.
        /// </summary>
        public string LocalizeName(TimedLogDefinition log)
        {
            if (log == null)
            {
                return null;
            }

            var entityName = log.Name;
            if (log != null)
            {
                if (!(_localTimedLogNames?.Any() ?? false))
                {
                    return entityName;
                }
                entityName = _localTimedLogNames?.FirstOrDefault(x => x.TimedLogDefinitionId == log.Id && x.Locale == localizationService?.DataLocale)?.Value;
                if (string.IsNullOrEmpty(entityName))
                {
                    entityName = _localTimedLogNames?.FirstOrDefault(x => x.TimedLogDefinitionId == log.Id && x.Locale == "en")?.Value;
                    if (!string.IsNullOrEmpty(entityName))
                    {
                        log.Name = entityName;
                    }
                }
                else
                {
                    log.Name = entityName;
                }
            }
            return entityName;
        }

        public override void Init(object parameter)
        {
            // The parameter is ignored; only probe discovery starts here. It runs fire-and-forget,
            // so Init returns before probes are listed.
            RefreshProbes(null).FireAndForgetSafeAsync(this);
        }

        public override bool IsValid
        {
            get
            {
                // The errors are cleared first so a problem fixed since the last check does not
                // linger. The ContainsKey guards keep Add from throwing on a duplicate key.
                ResetValidationErrors();

                if (SelectedLog == null && !ValidationErrors.ContainsKey(AppResources.Validation_TimedLog_TimedLogRequired))
                    ValidationErrors.Add(AppResources.Validation_TimedLog_TimedLogRequired, null);

                if (string.IsNullOrWhiteSpace(EmployeeName) && !ValidationErrors.ContainsKey(AppResources.Validation_TimedLog_NameRequired))
                {
                    ValidationErrors.Add(AppResources.Validation_TimedLog_NameRequired, null);
                }
                
                if (RecordedTemperature == null && !ValidationErrors.ContainsKey(AppResources.Validation_TimedLog_TargetTempRequired))
                    ValidationErrors.Add(AppResources.Validation_TimedLog_TargetTempRequired, null);

                // The local checks only fill ValidationErrors; the final verdict comes from the
                // base class, which may add its own checks.
                return base.IsValid;
            }
        }

        AsyncCommand _saveCommand;
        public AsyncCommand SaveCommand
        {
            // The command is created on first access and cached, so OnIsBusyChanged always
            // refreshes the same instance that the view binds to.
            get { return _saveCommand ?? (_saveCommand = new AsyncCommand(Save, CanSave, this)); }
        }

        private bool CanSave()
        {
            return !IsBusy;
        }

        protected override void OnIsBusyChanged()
        {
            base.OnIsBusyChanged();
            // CanSave depends on IsBusy, so the command must re-query whenever IsBusy changes or
            // the button state goes stale.
            SaveCommand.ChangeCanExecute();
        }

        private async Task Save()
        {
            // This guards against a second tap arriving while a save is already running, even if
            // the command's CanExecute has not yet been re-evaluated.
            if (IsBusy)
                return;
    
            Logger.Info("Saving and starting new timed log...");
            IsBusy = true;
    
            try
            {
                // IsValid fills ValidationErrors, which ValidationMessage then formats one per
                // line using the " - {0}" pattern for both the log and the alert.
                if (!IsValid)
                {
                    Logger.Info("New timed log not valid - unable to save. \n" + ValidationMessage(" - {0}"));
                    await _dialogService.DisplayAlertAsync(ValidationMessage(" - {0}"), AppResources.ValidationErrorTitle, AppResources.OkButtonLabel).ConfigureAwait(false);
                    return;
                }

                // The temperature is always sent in Fahrenheit degrees, whatever unit the user
                // entered or sees. IsValid has already ensured SelectedLog and RecordedTemperature
                // are non-null.
                if (_timedLogService.StartNewTimedLog(SelectedLog.Id, EmployeeName, RecordedTemperature.Fahrenheit.Degrees, ProductType, Comment))
                {
                    Logger.Info("Started new timed log (" + SelectedLog.Name + ").");

                    // The loading overlay covers only the two pushes. The finally block hides it
                    // even if a push throws; the exception then reaches the outer catch, and
                    // OnSaved is skipped.
                    _dialogService.ShowLoading(AppResources.TimedLogSaveNew);

                    try
                    {
                        // ConfigureAwait(true) resumes on the captured context, so OnSaved runs
                        // where the save began.
                        await _timedLogService.PushUnsynchronizedTimedLogs().ConfigureAwait(true);

                        await _maintenanceService.PushLogs().ConfigureAwait(true);
                    }
                    finally
                    {
                        _dialogService.HideLoading();
                    }
                    OnSaved();
                }
                else
                {
                    // When the service reports that the log did not start, this is only logged;
                    // the user sees no dialog and stays on the screen.
                    Logger.Error("New timed log failed to start and therefore was not saved.");
                }

            }
            catch (System.Exception ex)
            {
                Logger.Error("Error saving new timed log - " + ex.Message);
            }
            finally
            {
                // This always clears the busy flag, re-enabling Save through OnIsBusyChanged,
                // whether the save passed validation, failed or threw.
                IsBusy = false;
            }
        }
    }
}
