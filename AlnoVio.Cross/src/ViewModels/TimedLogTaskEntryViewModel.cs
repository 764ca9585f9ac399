/*
 * Backs the screen for recording a reading against an existing timed log task. Init receives the
 * task, localizes its name and stores it as Value. It then raises notifications for the display
 * properties that are derived from Value, and starts probe discovery. The recorded temperature
 * arrives through Commit, the ITemperatureViewDelegate callback. Save validates the task, the
 * temperature and the employee name, stores the entry through the timed log service, and pushes
 * unsynchronized timed logs and maintenance logs before OnSaved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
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
    public class TimedLogTaskEntryViewModel : BaseProbeSelectionViewModel<TimedLogTask>, ITemperatureViewDelegate
    {
        private readonly ITimedLogService _timedLogService;
        private readonly IMaintenanceService _maintenanceService;
        private IEnumerable<LocalTimedLogName> _localTimedLogNames;
        /// <summary>
        /// Local translated names are read once in the constructor, so later additions are not
        /// picked up by this instance.
        /// </summary>
        private IRensaZaDatabase db;
        private ILocalizationService localizationService;

        public Temperature TargetTemperature
        {
            // The task's target is stored in Fahrenheit and converted to the user's preferred unit
            // on every read. This property dereferences Value without a null check, so callers go
            // through TemperatureGoal, which checks Value first.
            get { return new Temperature(Value.TargetTemperature, TemperatureUnit.Fahrenheit).As(Temperature.PreferredUnit); }
        }
    
        protected string TemperatureString
        {
            get
            {
                return TargetTemperature.ToString();
            }
        }

        public string TemperatureGoal
        {
            // With no task loaded, the goal text is the resource format filled with an empty
            // string rather than a temperature.
            get { return Value == null ? string.Format(AppResources.TemperatureGoal, "") : string.Format(AppResources.TemperatureGoal, TemperatureString); }
        }

        public Temperature Minimum { get; set; }

        public Temperature Maximum { get; set; }

        public string DisplayName
        {
            get { return Value == null ? "" : Value.Name ?? ""; }
        }

        public string EmployeeName { get; set; }

        /// <summary>
        /// ProductType is taken from the task, not entered, and it is what Save sends with the
        /// entry.
        /// </summary>
        public string ProductType => Value?.ProductType;

        public string ProductTypeFull
        {
            get { return Value == null ? string.Format(AppResources.ProductTypeFull, "") : string.Format(AppResources.ProductTypeFull, Value.ProductType); }
        }

        public string Comment { get; set; }

        public Temperature RecordedTemperature { get; set; }

        public TimedLogTaskEntryViewModel(ISettingsService settingsService,
                                    ITimedLogService timedLogService,
                                    IMaintenanceService maintenanceService,
                                    IBluetoothService bluetoothService,
                                    IDialogService dialogService) : base(settingsService, bluetoothService, dialogService)
        {
            _timedLogService = timedLogService;
            _maintenanceService = maintenanceService;
            localizationService = Services.ServiceLocator.Current.Resolve<ILocalizationService>();
            db = Services.ServiceLocator.Current?.Resolve<IRensaZaDatabase>();
            _localTimedLogNames = db.LocalTimedLogNames.GetAll();
        }
        
        /// <summary>
        /// LocalizeName rewrites task.Name in place when a translation exists. The properties
        /// notified below are computed from Value and have no setters, so bound views only refresh
        /// through these explicit notifications.
        /// </summary>
        public override void Init(TimedLogTask task)
        {
            task.Name = LocalizeName(task) ?? task?.Name;
            Value = task;
            OnPropertyChanged("TargetTemperature");
            OnPropertyChanged("TemperatureGoal");
            OnPropertyChanged("DisplayName");
            OnPropertyChanged("ProductType");
            OnPropertyChanged("ProductTypeFull");

            RefreshProbes(null).FireAndForgetSafeAsync(this);
        }

        /// <summary>
        /// Translations are matched on the task's TimedLogDefinitionId, not its own Id, so every
        /// task of the same definition shares a name. The locale order is DataLocale, then "en". An
        /// empty name store returns the name unchanged.
        /// </summary>
        public string LocalizeName(TimedLogTask log)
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

                entityName = _localTimedLogNames?.FirstOrDefault(x => x.TimedLogDefinitionId == log.TimedLogDefinitionId && x.Locale == localizationService?.DataLocale)?.Value;
                if (string.IsNullOrEmpty(entityName))
                {
                    entityName = _localTimedLogNames?.FirstOrDefault(x => x.TimedLogDefinitionId == log.TimedLogDefinitionId && x.Locale == "en")?.Value;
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

        public override bool IsValid
        {
            get
            {
                // The errors are rebuilt on every read. Value, RecordedTemperature and
                // EmployeeName are checked here, and base.IsValid has the final say.
                ResetValidationErrors();

                if (Value == null && !ValidationErrors.ContainsKey(AppResources.Validation_TimedLog_TimedLogRequired))
                    ValidationErrors.Add(AppResources.Validation_TimedLog_TimedLogRequired, null);

                if (RecordedTemperature == null && !ValidationErrors.ContainsKey(AppResources.Validation_TimedLogEntry_TemperatureRequired))
                    ValidationErrors.Add(AppResources.Validation_TimedLogEntry_TemperatureRequired, null);

                if (string.IsNullOrWhiteSpace(EmployeeName) && !ValidationErrors.ContainsKey(AppResources.Validation_TimedLog_NameRequired))
                {
                    ValidationErrors.Add(AppResources.Validation_TimedLog_NameRequired, null);
                }

                return base.IsValid;
            }
        }

        AsyncCommand _saveCommand;
        public AsyncCommand SaveCommand
        {
            // The command is created once on first access; OnIsBusyChanged re-queries this same
            // instance.
            get { return _saveCommand ?? (_saveCommand = new AsyncCommand(Save, CanSave, this)); }
        }

        private bool CanSave()
        {
            return !IsBusy;
        }

        protected override void OnIsBusyChanged()
        {
            base.OnIsBusyChanged();
            SaveCommand?.ChangeCanExecute();
        }

        private async Task Save()
        {
            if (IsBusy)
                return;
    
            IsBusy = true;
    
            try
            {
                if (!IsValid)
                {
                    // ConfigureAwait(false) means the finally block that clears IsBusy may run off
                    // the UI thread after a validation failure.
                    await DialogService.DisplayAlertAsync(ValidationMessage(" - {0}"), AppResources.ValidationErrorTitle, AppResources.OkButtonLabel)
                                        .ConfigureAwait(false);
                    return;
                }

                // Value.Id identifies the task itself. The reading is always sent in Fahrenheit
                // degrees, whatever unit the user sees.
                if (_timedLogService.SaveTimedLogTaskData(Value.Id, EmployeeName, RecordedTemperature.Fahrenheit.Degrees, ProductType, Comment))
                {
                    // Push the logs
                    await _timedLogService.PushUnsynchronizedTimedLogs().ConfigureAwait(true);
                    // ConfigureAwait(true) keeps OnSaved on the captured context. If either push
                    // throws, the entry is already stored locally but OnSaved is skipped and the
                    // error is only logged.
                    await _maintenanceService.PushLogs().ConfigureAwait(true);
                    OnSaved();
                }
                else
                {
                    // A false result from the service shows a generic save error with no title and
                    // keeps the user on the screen.
                    await DialogService.DisplayAlertAsync(AppResources.TimedLogsSaveError, null, 
                        AppResources.OkButtonLabel).ConfigureAwait(false);
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged only; the user gets no dialog for them.
                Logger.Error("Error occurred saving timed log entry. " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Called by the temperature view when a reading is accepted. The property has a plain
        /// auto-setter, so the notification has to be raised here for the view to update.
        /// </summary>
        public void Commit(Temperature temperature)
        {
            RecordedTemperature = temperature;
            OnPropertyChanged("RecordedTemperature");
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
