/*
 * A view model that walks the user through a checklist's items one at a time. Init loads the
 * starting item, its checklist and that checklist's items, then locates the item's position. Show
 * raises change notifications for the derived display properties. Save stores a value unless a
 * save is already running or the checklist has expired; out-of-spec values go to a
 * corrective-action event instead, and stored values lead on to MoveNext. MoveNext may push data
 * (and on iOS run a full sync) once the checklist is complete, then advances SelectedItemIndex or
 * pops the page; Save and MoveNext both read Checklist, so they rely on Init having loaded it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using Xamarin.Forms;

namespace AlnoVio.Cross.ViewModels
{
    public class ChecklistWizardViewModel : BaseViewModel<int>, IWizardDelegate
    {
        // Services
        private readonly IChecklistService _checklistService;
        /// <summary>
        /// Not readonly because DidChecklistExpire may replace this with a freshly resolved
        /// instance when no network time is available.
        /// </summary>
        private ITimeService _timeService;
        private readonly ILocalizationService _localizationService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IDialogService _dialogService;
        private readonly IMaintenanceService _maintenanceService;
        private readonly IApiDataService _dataService;

        // Events
        public event PromptForCorrectiveAction OnPromptForCorrectiveAction;
        /// <summary>
        /// Raised by Save and MoveNext when DidChecklistExpire reports true; the current value is
        /// then not stored, or the wizard does not advance.
        /// </summary>
        public event ChecklistExpired OnChecklistExpired;

        // Private
        private bool _isEnglish;
        /// <summary>
        /// Used only in log messages: the item name, or for a non-English data locale "Name
        /// (English: translated name)".
        /// </summary>
        private string _englishSelectedItemName;
        private bool _isSaving;

        // Public
        public bool IsShowingCorrectiveAction;

        // Computed properties
        public bool AllowSkip
        {
            // The checklist's own AllowSkip wins when set; otherwise the ListBehaviorAllowSkip
            // setting applies, defaulting to true. Required items are never skippable, e.g.
            // AllowSkip = true with Required = true gives false.
            get
            {
                if (SelectedItem == null)
                {
                    return false;
                }

                var allowSkip = false;

                if (Checklist.AllowSkip.HasValue)
                {
                    allowSkip = Checklist.AllowSkip.Value;
                }
                else
                {
                    allowSkip = Settings.GetBool("ListBehaviorAllowSkip", true);
                }

                return allowSkip && !SelectedItem.Required;
            }
        }

        public string ChecklistName => Checklist?.Name;

        /// <summary>
        /// Zero-based index into Checklist.Items; set by Init and advanced one step at a time by
        /// MoveNext.
        /// </summary>
        public int SelectedItemIndex { get; private set; }

        /// <summary>
        /// Appended to the item name in the UI to mark required items; empty when there is no
        /// selected item.
        /// </summary>
        public string RequiredText
        {
            get
            {
                if (!(SelectedItem?.Required ?? false))
                {
                    return "";
                }

                return " *";
            }
        }

        public string SelectedItemName => SelectedItem?.Name;
        public string ProgressText
        {
            get
            {
                if (Checklist?.Items == null || !Checklist.Items.Any())
                {
                    return string.Empty;
                }

                // Shown one-based, e.g. index 2 of a five-item list gives "3 / 5".
                return $"{1 + SelectedItemIndex} / {Checklist.Items.Count}";
            }
        }

        public int ProgressPercentage
        {
            get
            {
                if (Checklist?.Items == null || !Checklist.Items.Any())
                {
                    return 0;
                }

                // Receives the zero-based index, and the cast truncates the result to an int.
                return (int)Calculate.Progress(SelectedItemIndex, Checklist.Items.Count);
            }
        }

        public Checklist Checklist { get; set; }

        /// <summary>
        /// The item Init was called with; MoveNext does not update it, so SelectedItem is the one
        /// to read for the current item.
        /// </summary>
        public ChecklistItem ChecklistItem { get; set; }

        /// <summary>
        /// Null only when Checklist is null; otherwise it indexes Items directly, so
        /// SelectedItemIndex must stay within Items.Count.
        /// </summary>
        public ChecklistItem SelectedItem => Checklist?.Items[SelectedItemIndex];

        /// <summary>
        /// Guards the check-and-set of IsSaving in Save.
        /// </summary>
        private readonly object _saveLockHandle = new object();

        public ChecklistWizardViewModel(ISettingsService settingsService, IChecklistService checklistService, ITimeService timeService, ILocalizationService localizationService, IDeviceInfoService deviceInfoService, IDialogService dialogService, IMaintenanceService maintenanceService, IApiDataService dataService) : base(settingsService)
        {
            _checklistService = checklistService;
            _timeService = timeService;
            _localizationService = localizationService;
            _deviceInfoService = deviceInfoService;
            _dialogService = dialogService;
            _maintenanceService = maintenanceService;
            _dataService = dataService;
        }

        /// <summary>
        /// If either the item or its checklist cannot be loaded, it logs and returns before Show,
        /// leaving the index and notifications unchanged.
        /// </summary>
        public override void Init(int checklistItemId)
        {
            Logger.Info($"Initializing checklist wizard with item {checklistItemId}...");

            ChecklistItem = _checklistService.GetChecklistItem(checklistItemId);
            if (ChecklistItem == null)
            {
                Logger.Info($"Initializing item {checklistItemId} from database failed [{ChecklistItem}]...");
                return;
            }

            Checklist = _checklistService.GetChecklist(ChecklistItem.ChecklistId);
            if (Checklist == null)
            {
                Logger.Info($"Initializing checklist for {checklistItemId} from database failed [{Checklist}]...");
                return;

            }
            // The item list is reloaded from the service so that SelectedItemIndex and
            // ProgressText refer to this list.
            Checklist.Items = _checklistService.GetChecklistItems(Checklist.Id).ToList();

            _englishSelectedItemName = ChecklistItem.Name;
            var dataLocale = _localizationService.DataLocale;
            // Only the exact codes "en" and "en-US" count as English; any other locale, such as
            // "en-GB", adds the English translation to log names.
            _isEnglish = dataLocale == "en" || dataLocale == "en-US" ? true : false;
            if (!_isEnglish)
            {
                // Falls back to the local name when no English translation value exists.
                var englishSelectedItemName = _checklistService.GetChecklistItemNameLocalized(ChecklistItem.DefinitionId, "en").Value ?? ChecklistItem.Name;
                _englishSelectedItemName = $"{ChecklistItem.Name} (English: {englishSelectedItemName})";
            }

            Logger.Info($"Checklist item presented: {_englishSelectedItemName} (ID={ChecklistItem.Id}) Type={ChecklistItem.Type}");

            SelectedItemIndex = 0;

            // The lookup runs only for a positive id; an id not found in Items also leaves the
            // index at 0, the first item.
            if (0 < checklistItemId)
            {
                for (var i = 0; i < Checklist.Items.Count; i++)
                {
                    if (Checklist.Items[i].Id == checklistItemId)
                    {
                        SelectedItemIndex = i;
                        break;
                    }
                }
            }

            Show();
        }

        /// <summary>
        /// Call after SelectedItemIndex or Checklist changes so bound views re-read progress, names
        /// and the required marker.
        /// </summary>
        private void Show()
        {
            OnPropertyChanged("ProgressPercentage");
            OnPropertyChanged("ProgressText");
            OnPropertyChanged("ChecklistName");
            OnPropertyChanged("SelectedItem");
            OnPropertyChanged("SelectedItemName");
            OnPropertyChanged("RequiredText");
        }

        public bool IsSaving
        {
            get => _isSaving;
            set
            {
                _isSaving = value;
                OnPropertyChanged("IsSaving");
            }
        }

        /// <summary>
        /// Entry point for a user's answer; the value either triggers the corrective-action prompt
        /// or is stored, after which the wizard advances.
        /// </summary>
        public async Task Save(IChecklistValue newValue)
        {
            // Fast exit without locking while a save is running or the corrective-action flag, a
            // public field set outside this method, is set.
            if (IsSaving || IsShowingCorrectiveAction)
            {
                return;
            }

            Logger.Info("Checklist item saving: " + _englishSelectedItemName);

            if (DidChecklistExpire())
            {
                Logger.Warn($"Current checklist ({Checklist.Name}) expired at {Checklist.DueDate}. Checklist item {_englishSelectedItemName} will NOT be saved.");
                OnChecklistExpired?.Invoke(this, new EventArgs());
                return;
            }

            // IsSaving is checked again under the lock so two calls that both passed the first
            // check cannot both store a value.
            lock (_saveLockHandle)
            {
                if (!IsSaving)
                {
                    IsSaving = true;

                    // A null value ends the call here: nothing is stored and MoveNext is not
                    // reached.
                    if (newValue == null)
                    {
                        return;
                    }

                    // A value with a defined in-spec status that is not marked N/A is not stored
                    // here; it is handed with the current item to OnPromptForCorrectiveAction
                    // subscribers, and the flag is cleared so a later Save can run.
                    if ((newValue.IsInSpec != InSpecStatus.Undefined) && !newValue.IsInputNA)
                    {
                        OnPromptForCorrectiveAction?.Invoke(this, new ActionArgs(SelectedItem, newValue));
                        IsSaving = false;
                        return;
                    }

                    _checklistService.SetValue(SelectedItem, newValue);
                    Logger.Info("Checklist item saved: " + _englishSelectedItemName);

                    // Dispatched only after SetValue, so listeners see the stored value.
                    _checklistService.DispatchChecklistItemUpdated(SelectedItem.Id);

                    IsSaving = false;
                }
            }

            // Runs outside the lock because C# does not allow await inside a lock statement.
            await MoveNext();
        }

        /// <summary>
        /// Syncs if the completed checklist still has unsynced required items, then moves to the
        /// next item, or pops the page at the end, on expiry, or when auto progress is off.
        /// </summary>
        public async Task MoveNext()
        {
            Logger.Info("Moving to next checklist item");

            var checklistCompleted = _checklistService.IsChecklistCompleted(Checklist.Id);
            var hasUnsynchedRequiredChecklistItems = _checklistService.IsChecklistSyncNeeded(Checklist.Id, true);
            var autoSyncDisabled = Settings.GetBool("DisableAutoSync", false);

            // These four branches only log the state; the sync decision is made by the condition
            // further down.
            if (checklistCompleted && hasUnsynchedRequiredChecklistItems)
            {
                Logger.Info("Checklist has unsynced required items and is complete. Will auto sync (if enabled).");
            }
            else if (!checklistCompleted && hasUnsynchedRequiredChecklistItems)
            {
                Logger.Info("Checklist has unsynced required items, but is not complete. Will not auto sync until complete.");
            }
            else if (checklistCompleted && !hasUnsynchedRequiredChecklistItems)
            {
                Logger.Info("Checklist has no unsynced required items, but is complete. Will not auto sync.");
            }
            else
            {
                Logger.Info("Checklist has no unsynced required items and is not complete. Will not auto sync.");
            }

            Logger.Info(autoSyncDisabled ? "Auto sync is disabled" : "Auto sync is enabled");

            // Attempt to refresh auth tokens and try a partial sync (push only)
            if (checklistCompleted && hasUnsynchedRequiredChecklistItems && !autoSyncDisabled)
            {
                // When the API is unreachable, nothing is pushed and the user is at most alerted.
                if (await _deviceInfoService.IsApiReachable())
                {
                    try
                    {
                        _dialogService.ShowLoading(AppResources.Syncing);

                        try
                        {
                            Logger.Info("Validating token prior to pushing checklist data and logs.");
                            // The returned flag is only logged; only UnauthorizedAccessException
                            // leads to sign-out.
                            var isTokenValid = await _dataService.RefreshTokens();
                            Logger.Info($"Is token valid: {isTokenValid}");
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Logger.Error("Refresh failed while pushing checklist data to server! Tokens are invalid. " +
                                         "Signing out.");
                            // Sign-out cancels pending maintenance work, clears the stored tokens
                            // and sends the app back to login; the return skips advancing, and the
                            // outer finally still hides the loading dialog.
                            _maintenanceService.CancelPendingActivities();
                            Settings.ResetTokens();

                            // trigger authentication changed back to login page
                            ((App)Application.Current).DispatchAuthenticationChanged(false, false);
                            return;
                        }

                        await (_maintenanceService?.PushChecklistDataAndLogs());
                    }
                    catch (Exception e)
                    {
                        // Any other failure in the token refresh or push stops MoveNext here, so
                        // the wizard stays on the current item.
                        Logger.Error("Error occurred while pushing checklist data and logs. " + e.Message);
                        return;
                    }
                    finally
                    {
                        _dialogService.HideLoading();
                    }

                    // The foreground full sync runs only when the platform reports "iOS"; other
                    // platforms stop after the push.
                    if (_deviceInfoService.Platform == "iOS")
                    {
                        Logger.Info("Started full sync (in foreground).");

                        try
                        {
                            _dialogService.ShowLoading(AppResources.Syncing);

                            //Check to see if checklist definitions need to be updated - if so, we'll delay doing a full sync
                            if (await _checklistService.IsChecklistDefinitionUpdateNeeded())
                            {
                                // Instead of syncing now, the SyncNeeded setting records that a
                                // full sync is still owed.
                                Logger.Info("Checklist definition updates are available - postponing foreground sync...");
                                Settings.AddOrUpdate("SyncNeeded", true);
                            }
                            else
                            {
                                //Block notifications from doing a sync if we have valid checklists
                                _maintenanceService.CancelNotifications();

                                //Push data, then pull in checklist definitions
                                await (_maintenanceService.PushData());
                                // Order matters: data is pushed before definitions are pulled,
                                // notifications are rescheduled afterwards, logs are pushed last
                                // and only then is LastSyncDateTime recorded.
                                await (_maintenanceService.PullData(true));
                                _maintenanceService.ScheduleNotifications();
                                Logger.Info("Full sync completed.");
                                Logger.Info("Pushing logs...");

                                //Push logs at the end
                                await _maintenanceService.PushLogs();

                                //Update the last sync date/time
                                Settings.AddOrUpdate("LastSyncDateTime", TimeHelper.Now);
                            }
                        }
                        catch (Exception e)
                        {
                            // A full-sync failure is only logged; unlike the push failure above,
                            // MoveNext continues and advances.
                            Logger.Error("Error occurred while doing a full sync after checklist completion. " + e.Message);
                        }
                        finally
                        {
                            _dialogService.HideLoading();
                        }
                    }
                }
                else
                {
                    Logger.Info("API is not reachable - skipping checklist sync, alerting user...");

                    //Show a warning letting the user know that their data has not been synced
                    var lastDialoguDateTime = Settings.GetDateTime("LastWifiAlertDateTime", DateTime.MinValue);
                    // Duration makes the gap non-negative, so a stored time later than now still
                    // counts by its size; the default DateTime.MinValue makes the first alert
                    // always due.
                    var timespan = TimeHelper.UtcNow.Subtract(lastDialoguDateTime).Duration();

                    // only display dialog every 10 minutes
                    if (timespan.TotalMinutes > 10)
                    {
                        // The alert time is stored only after the alert is dismissed, which
                        // throttles it to one per ten minutes.
                        await _dialogService.DisplayAlertAsync(AppResources.CompletedNotConnected, null, AppResources.OkButtonLabel);
                        Settings.AddOrUpdate("LastWifiAlertDateTime", TimeHelper.UtcNow);
                    }
                }
            }

            // E.g. with 5 items at index 4, nextIndex is 5, which is not below Count, so the page
            // is popped.
            var nextIndex = 1 + SelectedItemIndex;

            if (nextIndex >= Checklist.Items.Count)
            {
                Logger.Info("No next checklist item (last item) - popping page");
                PopPage();
                return;
            }

            // prevent starting next checklist item if it has expired
            if (DidChecklistExpire())
            {
                Logger.Warn($"Current checklist ({Checklist.Name}) expired at {Checklist.DueDate}. Not moving to next checklist item.");
                OnChecklistExpired?.Invoke(this, new EventArgs());
                return;
            }

            // Checked only after the sync, so a checklist without auto progress still gets synced
            // before the page is popped.
            if (Checklist?.NoAutoProgress == true)
            {
                Logger.Info($"Auto progress for this list is turned off - returning user to checklist page.");
                PopPage();
                return;
            }

            // The index changes before Show so notifications report the new item.
            SelectedItemIndex = nextIndex;

            // Raise property changed events to refresh all of the UI with new state
            Show();

            // Recomputed for the new item in the same way Init does, for use in log messages.
            _englishSelectedItemName = SelectedItem.Name;
            if (!_isEnglish)
            {
                var englishSelectedItemName = _checklistService.GetChecklistItemNameLocalized(SelectedItem.DefinitionId, "en").Value ?? SelectedItem.Name;
                _englishSelectedItemName = $"{SelectedItem.Name} (English: {englishSelectedItemName})";
            }

            Logger.Info($"Next checklist item presented: {_englishSelectedItemName} (ID={SelectedItem.Id}) Type={SelectedItem.Type}");

            // Clears the flag on the advancing path as well.
            IsSaving = false;
        }

        /// <summary>
        /// Returns true when the checklist is past its due time or not yet active, measured against
        /// the time service's network time.
        /// </summary>
        private bool DidChecklistExpire()
        {
            // Check if the time service has a response and attempt to resolve it if not
            // Service might be screwed up in this checklist wizard VM, re-resolve it if needed
            var nowResolved = _timeService?.NetworkTime;
            // When there is no network time or no service, a new instance is resolved and
            // refreshed once; NetworkTime may still be empty afterwards.
            if (!nowResolved.HasValue || _timeService == null)
            {
                Logger.Warn("Something went wrong with the timeservice, attempting to resolve...");
                _timeService = ServiceLocator.Current.Resolve<ITimeService>();
                _timeService?.Refresh();
                nowResolved = _timeService?.NetworkTime;
            }

            // Print time difference
            _timeService?.PrintTimeDelta();

            // Expired if past, or has not started yet
            var isPast = nowResolved.HasValue ? Checklist.IsPast(nowResolved.Value) : false;
            // Without a network time, isPast defaults to false and isActive to true, so the
            // checklist is treated as not expired.
            var isActive = nowResolved.HasValue ? Checklist.IsActive(nowResolved.Value) : true;

            // Print checklist details
            Logger.Info($"Checklist StartDate: {Checklist?.StartDate} TimeService: [{_timeService != null}] NowResolved: [{nowResolved.HasValue}] IsPast: [{isPast}] IsActive: [{isActive}]");

            // A null Checklist always yields false.
            return (Checklist != null && (isPast || !isActive));
        }
    }
}
