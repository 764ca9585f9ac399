/*
 * Loads today's checklists from the checklist service, filters and orders them, and wraps each in
 * a presenter. It shows them as a flat list, optionally narrowed to one category, or as category
 * groups with counts. Sync and the app's sync-completed event both end in Refresh. Refresh
 * rebuilds _allChecklists on a worker task under a lock and then replaces both bound collections
 * from it, so Checklists and ChecklistCategories are always derived from the same list. Opening a
 * checklist checks the system clock first, then whether the checklist is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Presenters;
using AlnoVio.Logging;
using Xamarin.Forms;

namespace AlnoVio.Cross.ViewModels
{
    /// <summary>
    /// Lists today's checklists, either all at once or grouped by category, syncs them with the
    /// server on demand, and decides whether a chosen checklist may be opened.
    /// </summary>
    public class ChecklistSelectionViewModel : BaseViewModel
    {
        readonly IApp _app;
        readonly IChecklistService _checklistService;
        readonly ITimeService _timeService;
        readonly ISystemTimeService _systemTimeService;
        readonly IBluetoothService _bluetoothService;
        readonly IMaintenanceService _maintenanceService;
        readonly IDeviceInfoService _deviceInfoService;
        readonly IDialogService _dialogService;

        /// <summary>
        /// Serializes the load-and-rebuild of the lists in Refresh.
        /// </summary>
        readonly object _checklistLock = new object();

        /// <summary>
        /// The presenter list from the last full Refresh. It is replaced by a new list rather than
        /// changed in place, and it keeps its previous content when a load fails. Before the first
        /// Refresh it is empty, so the first ShowAll shows nothing.
        /// </summary>
        List<ChecklistPresenter> _allChecklists = new List<ChecklistPresenter>();
        /// <summary>
        /// Null means every checklist is shown. A category value narrows Checklists to presenters
        /// whose Category equals it exactly.
        /// </summary>
        string _categoryFilter;
        bool _displayChecklists = true;
        bool _displayCategories;
        double _fontSize;

        public string Title => AppResources.ChecklistSelection_PageTitle;

        public ObservableCollection<ChecklistPresenter> Checklists { get; private set; } = new ObservableCollection<ChecklistPresenter>();

        public ObservableCollection<CategoryPresenter> ChecklistCategories { get; private set; } = new ObservableCollection<CategoryPresenter>();

        public ChecklistPresenter SelectedChecklist { get; set; }

        public CategoryPresenter SelectedCategory { get; set; }

        public bool DisplayChecklists
        {
            get => _displayChecklists;
            set => SetProperty(ref _displayChecklists, value);
        }

        public bool DisplayCategories
        {
            get => _displayCategories;
            set => SetProperty(ref _displayCategories, value);
        }

        /// <summary>
        /// The tab button of the view on show is bold and framed.
        /// </summary>
        public FontAttributes IsAllBold => DisplayChecklists && _categoryFilter == null ? FontAttributes.Bold : FontAttributes.None;

        /// <summary>
        /// A category-filtered list was reached from the categories, so the category tab stays bold
        /// while it shows. For example, ShowFilteredChecklists("X") makes IsAllBold None and
        /// IsCatBold Bold.
        /// </summary>
        public FontAttributes IsCatBold => DisplayCategories || _categoryFilter != null ? FontAttributes.Bold : FontAttributes.None;

        public Color BorderAll => IsAllBold == FontAttributes.Bold ? Shared.Colors.Primary : Shared.Colors.CellBorder;

        public Color BorderCat => IsCatBold == FontAttributes.Bold ? Shared.Colors.Primary : Shared.Colors.CellBorder;

        public double FontSize
        {
            get => _fontSize;
            set => SetProperty(ref _fontSize, value);
        }

        /// <summary>
        /// Zero probes is the result when the service or its ActivatedProbes is null.
        /// </summary>
        public bool HasProbes => (_bluetoothService?.ActivatedProbes?.Count ?? 0) > 0;

        IAsyncCommand _syncCommand;
        /// <summary>
        /// Pushes and pulls all data, then reloads the lists. A true parameter forces the pull of
        /// the definitions.
        /// </summary>
        public IAsyncCommand SyncCommand => _syncCommand ?? (_syncCommand = new AsyncCommand(p => Sync(p as bool? ?? false), this));

        IAsyncCommand _softRefreshCommand;
        /// <summary>
        /// Reloads the lists from the local database only.
        /// </summary>
        public IAsyncCommand SoftRefreshCommand => _softRefreshCommand ?? (_softRefreshCommand = new AsyncCommand(_ => Refresh(), this));

        IAsyncCommand _forceRefreshCommand;
        /// <summary>
        /// The toolbar refresh: a full sync with a forced pull.
        /// </summary>
        public IAsyncCommand ForceRefreshCommand => _forceRefreshCommand ?? (_forceRefreshCommand = new AsyncCommand(_ => Sync(true), this));

        public ChecklistSelectionViewModel(
            ISettingsService settingsService,
            IApp app,
            IChecklistService checklistService,
            ITimeService timeService,
            ISystemTimeService systemTimeService,
            IBluetoothService bluetoothService,
            IMaintenanceService maintenanceService,
            IDeviceInfoService deviceInfoService,
            IDialogService dialogService) : base(settingsService)
        {
            _app = app;
            _checklistService = checklistService;
            _timeService = timeService;
            _systemTimeService = systemTimeService;
            _bluetoothService = bluetoothService;
            _maintenanceService = maintenanceService;
            _deviceInfoService = deviceInfoService;
            _dialogService = dialogService;

            // The user setting picks the first view: the categories, or all checklists.
            ShowAll(true);

            // A sync that ends elsewhere (the background full sync) takes its overlay away and shows what it pulled.
            _app.OnSynchronizationCompleted += () =>
            {
                _dialogService?.HideLoading();
                Refresh().FireAndForgetSafeAsync(this);
            };
        }

        public void SetFontSize()
        {
            // These computed properties raise nothing themselves. The view only sees the new
            // values when Show raises them.
            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button));
        }

        /// <summary>
        /// True when the API is reachable and reports newer checklist definitions.
        /// </summary>
        public async Task<bool> PollListChanges()
        {
            // Unreachable API and any exception both give false, so a poll failure reads as "no
            // change" to the caller.
            try
            {
                if (!await _deviceInfoService.IsApiReachable())
                {
                    Logger.Info("API not reachable! Skipping list change poll for now...");
                    return false;
                }
                return await _checklistService.IsChecklistDefinitionUpdateNeeded();
            }
            catch (Exception ex)
            {
                Logger.Error($"ListChange Polling failure: {ex.Message}");
                return false;
            }
        }

        async Task Sync(bool force)
        {
            // An ongoing sync returns here without the trailing Refresh.
            if (_app.IsSyncing)
            {
                Logger.Info("Sync already in progress...");
                return;
            }

            // Push, pull and scheduling share one try, so a failing push also skips the pull and
            // the notifications. The finally still hides the overlay and dispatches completion.
            // Without connectivity an alert shows, and in both cases Refresh then reloads from the
            // local database.
            if (await _deviceInfoService.IsApiReachable())
            {
                _app.DispatchSynchronizationStarted(this);
                _dialogService?.ShowLoading(AppResources.Syncing);
                try
                {
                    await _maintenanceService.PushData();
                    await _maintenanceService.PullData(force);
                    _maintenanceService.ScheduleNotifications();
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error while syncing checklists: {ex.Message}");
                }
                finally
                {
                    _dialogService?.HideLoading();
                    _app.DispatchSynchronizationCompleted();
                }
            }
            else
            {
                await _dialogService.DisplayAlertAsync(AppResources.NoConnectivityAlert, AppResources.NetworkDisconnected, AppResources.OkButtonLabel);
            }

            await Refresh();
        }

        public Task Refresh() => Refresh(0, false, false);

        /// <summary>
        /// Reloads the lists. A checklistId above 0 only recounts that checklist's row;
        /// createChecklists first makes sure today's checklist instances exist; showLoading shows
        /// the loading dialog meanwhile.
        /// </summary>
        public async Task Refresh(int checklistId, bool createChecklists, bool showLoading)
        {
            // The fast path recounts one known presenter and the category counts, and skips the
            // database load, the loading dialog and Show. For example, Refresh(7, ...) returns
            // early when presenter 7 is listed. When it is not listed, or when the id is 0, a full
            // reload follows.
            if (checklistId > 0)
            {
                var presenter = _allChecklists.FirstOrDefault(c => c.Id == checklistId);
                if (presenter != null)
                {
                    presenter.Refresh();
                    RefreshCategories();
                    return;
                }
            }

            if (showLoading)
            {
                _dialogService?.ShowLoading(AppResources.RefreshingChecklists);
            }

            try
            {
                // The database work runs off the calling thread. The lock keeps two reloads, such
                // as a sync completion and a soft refresh, from interleaving creation, reading and
                // the assignment of _allChecklists.
                await Task.Run(() =>
                {
                    lock (_checklistLock)
                    {
                        var now = _timeService.NetworkTime;
                        // The offset is the local clock minus network time. For example, a device
                        // at 10:05 with network time 10:00 gives +5 minutes, which is handed to
                        // every presenter.
                        var networkOffset = TimeHelper.Now - now;

                        if (createChecklists)
                        {
                            _checklistService.CreateChecklists(now.Date);
                        }

                        var checklists = _checklistService.GetChecklists(true) ?? new List<Checklist>();
                        // A checklist is kept when it is not hidden and, if HideInactive is set,
                        // it is active; if HideOnCompletion is set, it is not completed. It must
                        // also be active, start today or be due today. Null flags count as false.
                        // For example, an inactive checklist with HideInactive null and StartDate
                        // today passes every filter.
                        _allChecklists = checklists
                            .Where(c => !c.IsHidden)
                            .Where(c => !(c.HideInactive ?? false) || c.IsActive(now))
                            .Where(c => !(c.HideOnCompletion ?? false) || !c.IsCompleted)
                            .Where(c => c.IsActive(now) || c.StartDate.Date == now.Date || c.DueDate?.Date == now.Date)
                            .OrderBy(c => c.StartDate)
                            .ThenBy(c => c.Name)
                            .Select(c => new ChecklistPresenter(c, _checklistService, networkOffset))
                            .ToList();
                    }
                });
            }
            catch (Exception ex)
            {
                // After a failure the lists below are rebuilt from the previous _allChecklists.
                Logger.Error($"Unable to load checklists: {ex.Message}");
            }
            finally
            {
                if (showLoading)
                {
                    _dialogService?.HideLoading();
                }
            }

            Logger.Info($"Checklist selection lists {_allChecklists.Count} checklists.");
            ShowChecklists();
            RefreshCategories();
            Show();
        }

        void ShowChecklists()
        {
            // A new collection instance is created each time, and the property's private setter
            // raises nothing, so the change is raised explicitly for the binding.
            var shown = _categoryFilter == null
                ? _allChecklists
                : _allChecklists.Where(c => c.Category == _categoryFilter).ToList();
            Checklists = new ObservableCollection<ChecklistPresenter>(shown);
            OnPropertyChanged(nameof(Checklists));
        }

        void RefreshCategories()
        {
            // Groups are ordered by the smallest CategoryPosition among their members, with ties
            // ordered by category name. For example, A with positions {3, 5} and B with {2} gives
            // B before A. A null Category forms its own group. Counts come from the filtered list,
            // not from the database.
            var categories = _allChecklists
                .GroupBy(c => c.Category)
                .OrderBy(g => g.Min(c => c.Checklist.CategoryPosition))
                .ThenBy(g => g.Key)
                .Select(g => new CategoryPresenter(g.Key, g.Count()));
            ChecklistCategories = new ObservableCollection<CategoryPresenter>(categories);
            OnPropertyChanged(nameof(ChecklistCategories));
        }

        /// <summary>
        /// Raises the bound properties, so the view reads the current state.
        /// </summary>
        public void Show()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Checklists));
            OnPropertyChanged(nameof(ChecklistCategories));
            OnPropertyChanged(nameof(DisplayChecklists));
            OnPropertyChanged(nameof(DisplayCategories));
            OnPropertyChanged(nameof(IsAllBold));
            OnPropertyChanged(nameof(IsCatBold));
            OnPropertyChanged(nameof(BorderAll));
            OnPropertyChanged(nameof(BorderCat));
            OnPropertyChanged(nameof(FontSize));
        }

        /// <summary>
        /// Shows every checklist. With useDefaultView, the user's "categories as default" setting
        /// shows the categories instead.
        /// </summary>
        public void ShowAll(bool useDefaultView)
        {
            if (useDefaultView && Settings.GetBool("AllChecklistsDisplayed", false))
            {
                ShowCats();
                return;
            }

            // Clearing the filter before ShowChecklists makes the flat list include every loaded
            // checklist again.
            _categoryFilter = null;
            DisplayCategories = false;
            DisplayChecklists = true;
            ShowChecklists();
            Show();
        }

        public void ShowCats()
        {
            // The collections are not rebuilt here. The categories come from the last
            // RefreshCategories, and Checklists keeps whatever it held.
            _categoryFilter = null;
            DisplayChecklists = false;
            DisplayCategories = true;
            Show();
        }

        public void ShowFilteredChecklists(string category)
        {
            _categoryFilter = category;
            DisplayCategories = false;
            DisplayChecklists = true;
            ShowChecklists();
            Show();
        }

        public void ClearSelection()
        {
            // Both properties are plain auto-properties that raise nothing, so the change is
            // raised here for bound lists to drop their selection.
            SelectedChecklist = null;
            SelectedCategory = null;
            OnPropertyChanged(nameof(SelectedChecklist));
            OnPropertyChanged(nameof(SelectedCategory));
        }

        /// <summary>
        /// For a checklist asked for by id (a notification): false with the reason when it is not
        /// in the database or may not be opened now.
        /// </summary>
        public bool RequestChecklist(int checklistId, out string message)
        {
            // The checklist is read from the database, not from _allChecklists, so one filtered
            // out of the list, for example as completed, is still found and judged.
            var checklist = _checklistService.GetChecklist(checklistId);
            if (checklist == null)
            {
                message = AppResources.ChecklistNotFound;
                return false;
            }

            // The same offset as in Refresh, so the presenter judges activity against the same
            // network-adjusted clock.
            var offset = TimeHelper.Now - _timeService.NetworkTime;
            return CanOpenChecklist(new ChecklistPresenter(checklist, _checklistService, offset), out message);
        }

        /// <summary>
        /// An invalid system clock blocks opening before the active check, and its reason takes
        /// precedence. A checklist that is not active gives when it will be, or that it no longer
        /// is. reason is null when the checklist may be opened.
        /// </summary>
        public bool CanOpenChecklist(ChecklistPresenter checklist, out string reason)
        {
            if (!_systemTimeService.IsSystemTimeValid)
            {
                Logger.Warn("System clock is not valid. Unable to open checklist. User alerted.");
                reason = AppResources.ClockInvalidChecklistAlert;
                return false;
            }

            if (checklist.IsActive)
            {
                reason = null;
                return true;
            }

            var now = _timeService.NetworkTime;
            // A future checklist reports its start date as computed by its interval from
            // StartDate. Any other inactive checklist reports the fixed not-active text.
            reason = checklist.Checklist.IsFuture(now)
                ? string.Format(AppResources.ChecklistNotAvailableFormat, checklist.Checklist.Interval.GetStartDate(checklist.Checklist.StartDate))
                : AppResources.ChecklistNotActive;
            return false;
        }

        public bool ChecklistRequiresProbe(int checklistId)
        {
            // A null or empty item list gives false. Any single ProbeTemp item gives true.
            return _checklistService.GetChecklistItems(checklistId)?.Any(i => i.Type == ChecklistItemType.ProbeTemp) ?? false;
        }
    }
}
