/*
 * Backs a page that lists checklists and categories, keeps the lists current and opens a chosen
 * checklist by pushing a ChecklistPage. On appearing it polls for list changes behind a shared
 * semaphore. It then runs a full sync or a soft refresh, depending on a settings flag that marks
 * an open request from the app's checklist-open event. That event's handler sets the flag and
 * queues work on the main thread: an optional refresh, a pop of any open ChecklistPage, a request
 * to the view model and then the push. Taps on checklists and categories lead to the view model or
 * to the same push path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Extensions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Logging;
using System.Threading;
using System.Collections.Generic;
using AlnoVio.Core.Services;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChecklistSelectionPage : BasePage<AlnoVio.Cross.ViewModels.ChecklistSelectionViewModel>
    {
        /// <summary>
        /// Static, so this count-one gate is shared by every instance of the page, and overlapping
        /// OnAppearing calls wait in turn instead of polling and syncing at once.
        /// </summary>
        static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static lock around checking and setting the open-request flag in
        /// App_OnChecklistOpenRequest.
        /// </summary>
        static object _requestLock = new object();
        /// <summary>
        /// Static lock around the check of the navigation stack's top page in ShowChecklist.
        /// </summary>
        static object _showLock = new object();
        /// <summary>
        /// Set in the constructor and set again on each open request, then read by the other
        /// handlers for the open-request flag.
        /// </summary>
        ISettingsService settings;
        public ChecklistSelectionPage()
        {
            InitializeComponent();
            this.ClearBackButton();
            settings = ServiceLocator.Current.Resolve<ISettingsService>();
            // Next the page subscribes to the app's checklist open event, which calls
            // App_OnChecklistOpenRequest with an id.
            ViewModel?.SetFontSize();
            
            ((App)App.Current).OnChecklistOpenRequest += App_OnChecklistOpenRequest;

        }

        /// <summary>
        /// Reloads the lists from the local database.
        /// </summary>
        public void Refresh()
        {
            // The task is not awaited but passed to FireAndForgetSafeAsync with the view model, so
            // Refresh returns before the reload finishes.
            ViewModel?.SoftRefreshCommand.ExecuteAsync(null).FireAndForgetSafeAsync(ViewModel);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            bool appSyncing = ((App)App.Current).IsSyncing;

            // When the page is busy or the app is syncing, everything below is skipped, including
            // the final Show.
            if (IsBusy || appSyncing)
            {
                Logger.Info("[ChecklistSelection::OnAppearing()] Sync already in progress!");
                return;
            }

            await _semaphoreSlim.WaitAsync();

            try
            {
                Logger.Info("[ChecklistSelectionPage] OnAppearing() check for List Changes on API...");

                // The flag is read after polling. With changes and no flag, a full sync runs. With
                // the flag set, sync is skipped whatever the poll says. With neither, a soft
                // refresh runs.
                bool hasChanges = await ViewModel?.PollListChanges();

                bool fromNotification = settings.GetBool("ChecklsitOpenRequestInProgress", false);

                if (hasChanges && !fromNotification)
                {
                    Logger.Info("[ChecklistSelectionPage] Data Sync is needed - List Changes found!");
                    await ViewModel?.SyncCommand.ExecuteAsync(true);
                }

                else if (fromNotification)
                {
                    Logger.Info("[ChecklistSelectionPage] Notification entry to Checklist Selection - skipping sync...");
                    // On iOS nothing is reloaded here, which matches the open-request handler
                    // turning off its own refresh on iOS.
                    if (Device.RuntimePlatform != Device.iOS)
                    {
                        await ViewModel?.SoftRefreshCommand.ExecuteAsync(null);
                    }
                    else
                    {
                        Logger.Warn("[ChecklistSelectionPage] iOS Notification Entry detected - skipping refresh for now...");
                    }
                }
                else
                {
                    Logger.Info("[ChecklistSelectionPage] No list changes required");
                    await ViewModel?.SoftRefreshCommand.ExecuteAsync(null);
                }
            }

            catch(Exception e)
            {
                Logger.Error($"[ChecklistSelectionPage] Issue encountered OnAppearing: {e}");
            }

            finally
            {
                // Releasing in finally means a failed poll or sync still frees the gate for the
                // next appearance.
                try { _semaphoreSlim.Release(); } catch (Exception ex) { Logger.Error(ex.Message); }
            }

            // Runs after the gate is released on every path past the early return, including when
            // the try block logged an error.
            ViewModel?.Show();
        }

        /// <summary>
        /// Raised by the app with a checklist id; refresh defaults to true unless the caller passes
        /// false.
        /// </summary>
        private void App_OnChecklistOpenRequest(int checklistId, bool refresh = true)
        {
            settings = ServiceLocator.Current.Resolve<ISettingsService>();
            Logger.Info($"ChecklistOpenRequestInProgress: {settings.GetBool("ChecklsitOpenRequestInProgress", false)}");

           // The settings flag is the real guard against a second open request: the lock only
           // covers checking and setting it, because the work queued on the main thread runs after
           // the lock is released. The flag is cleared at the end of that queued work, including
           // when that work throws.
           lock (_requestLock)
            {
                if(!settings.GetBool("ChecklsitOpenRequestInProgress", false))
                {
                    settings.AddOrUpdate("ChecklsitOpenRequestInProgress", true);

                    if(Device.RuntimePlatform == Device.iOS)
                    {
                        // On iOS the checklist is never refreshed before opening, whatever the
                        // caller asked.
                        refresh = false;
                    }

                    try
                    {
                        
                        // The outer try/catch only covers queuing this delegate; failures inside
                        // it are caught by its own try block.
                        App.RunOnMainThread(async () =>
                        {
                            try
                            {
                            if (refresh)
                            {
                                Logger.Info($"Force refreshing checklist instance data before opening the requested checklist...");
                                // Forces a reload of checklist instance data so the request below
                                // works on current data.
                                await ViewModel?.Refresh(0, true, true);
                            }

                            // Remove most recently opened checklist so that we don't have to unwind all navigation stack pages
                            if (this.Navigation != null && this.Navigation.NavigationStack != null)
                            {
                                // Only used in the log line; it is an empty string when just one
                                // page is on the stack.
                                var lastPage = this.Navigation.NavigationStack.Count > 1 ? this.Navigation.NavigationStack.Last().ToString() : "";

                                if (this.Navigation.NavigationStack.Count > 1 && this.Navigation.NavigationStack.Last() is ChecklistPage)
                                {
                                    Logger.Info($"PopAsync() {Navigation.NavigationStack?.Count} {lastPage}");
                                    // Pops through the last page's own Navigation so this page
                                    // returns to the top before the requested checklist is pushed.
                                    await this.Navigation.NavigationStack.Last().Navigation.PopAsync();
                                }
                            }

                            var message = "";

                            // When the view model refuses, its message is shown and the data is
                            // reloaded; otherwise the checklist is pushed.
                            if (!ViewModel.RequestChecklist(checklistId, out message))
                            {
                                this.Alert(AlnoVio.Core.Resources.AppResources.CantOpen, message, "OK");
                                await ViewModel?.Refresh(0, true, true);
                            }

                            else
                            {
                                await ShowChecklist(checklistId);
                            }
                            }
                            catch (Exception e)
                            {
                                Logger.Info($"Issue encountered while requesting checklist... {e}");
                            }
                            finally
                            {
                                // Both settings are reset on success, refusal or exception, which
                                // lets the next open request pass the guard.
                                settings.AddOrUpdate("DelayedChecklistId", 0);
                                settings.AddOrUpdate("ChecklsitOpenRequestInProgress", false);
                            }
                        });
                    }

                    catch (Exception e)
                    {
                        Logger.Info($"Issue encountered while requesting checklist... {e}");
                    }
                }

                else
                {
                    Logger.Info("Checklist Open Request already in progress");
                }
            }
        }

        public async void Checklist_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            // An item that is not a ChecklistPresenter becomes null here.
            var checklist = e.SelectedItem as ChecklistPresenter;


            var message = "";

            // Three outcomes: an interval alert with the view model's message, a probe alert that
            // leads to probe settings, or opening the checklist.
            if (!ViewModel.CanOpenChecklist(checklist, out message))
            {
                this.Alert(AlnoVio.Core.Resources.AppResources.IntervalAlertTitle, message, "OK");
            }

            else if (!ViewModel.HasProbes && ViewModel.ChecklistRequiresProbe(checklist.Id))
            {

                await this.DisplayAlert("", AlnoVio.Core.Resources.AppResources.NoActiveProbesAlert, AlnoVio.Core.Resources.AppResources.OkButtonLabel);
                ShowProbeSettings();
            }
            else
            {
                // A tap opens the checklist only when no open request holds the flag; on iOS the
                // flag is ignored.
                if (!settings.GetBool("ChecklsitOpenRequestInProgress", false) || Device.RuntimePlatform == "iOS")
                {
                    App.RunOnMainThread(async () =>
                    {
                        await ShowChecklist(checklist.Id);
                    });
                }
            }

            // Reached on every path with a non-null item, whichever branch ran.
            ViewModel.ClearSelection();
        }

        public async void Category_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            var category = e.SelectedItem as CategoryPresenter;

            App.RunOnMainThread(async () =>
            {
                // Runs on the main thread; the view model filters its list by the category name.
                await ShowFilteredChecklists(category.Name);
            });

            ViewModel.ClearSelection();
        }

        /// <summary>
        /// Runs synchronously and always returns true.
        /// </summary>
        async Task<bool> ShowFilteredChecklists(string category)
        {
            ViewModel?.ShowFilteredChecklists(category);
            return true;

        }

        public async void Show_Categories(object sender, EventArgs e)
        {
            ViewModel?.ShowCats();
        }

        public async void Show_All(object sender, EventArgs e)
        {
            // Passes false to the view model's ShowAll.
            ViewModel?.ShowAll(false);
        }

        /// <summary>
        /// Returns false without pushing when a ChecklistPage is already on top, which keeps two
        /// copies from stacking, and true after the push.
        /// </summary>
        async Task<bool> ShowChecklist(int checklistId)
        {
            var notAlreadyInProgress = false;

            // The lock covers only the check of the top page; the push below happens after it is
            // released.
            lock (_showLock)
            {
                var last = Navigation.NavigationStack.LastOrDefault();

                Logger.Info($"ShowChecklist({checklistId})");
                if (last is ChecklistPage)
                {
                    return false;
                }

                notAlreadyInProgress = true;
            }
           
            if (notAlreadyInProgress)
            {
                var checklistPage = new ChecklistPage(checklistId);
                await Navigation.PushAsync(checklistPage);
                return true;
            }
            return false;
        }

        void ShowProbeSettings()
        {
            // When the main page is a MainPage, Probes is selected and the flyout is closed. The
            // app is told about the Probes page in either case.
            App.RunOnMainThread(() =>
            {
                Logger.Info("ShowProbeSettings()");
                var mainPage = Application.Current.MainPage as MainPage;

                if (mainPage != null)
                {
                    mainPage.SelectItem(PageType.Probes);
                    mainPage.IsPresented = false;
                }

                ((App)Application.Current).PageSelectionChanged(PageType.Probes);
            });
        }

    }
}
