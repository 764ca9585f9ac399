/*
 * Shows the list of timed log tasks and keeps it current: a one-minute timer and each appearance
 * refresh the view model, and appearance first asks the API for log changes and syncs when any are
 * found. Creating a task and opening a selected one both need a valid device clock and the
 * customer's time zone, and each shows an alert and stops when a check fails. An app-level open
 * request, such as one from an alarm, and a list tap both reach ShowTimedLogTask, but only for
 * tasks the view model reports as active. Dispose passes disposal on to the view model.
 */
using System;
using System.Threading;
using AlnoVio.Core;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Cross.Shared;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.Views.Account;
using System.Linq;
using System.Security.Authentication;
using AlnoVio.Core.Extensions;
using AlnoVio.Core.Services;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimedLogSelectionPage : BasePage<TimedLogSelectionViewModel>, IDisposable
    {
        /// <summary>
        /// The timer is kept in a field because an unreferenced System.Threading.Timer can be
        /// garbage collected and stop firing.
        /// </summary>
        private IDisposable _refreshTimer;

        public TimedLogSelectionPage()
        {
            InitializeComponent();

            // An empty back-button title means pages pushed from here show no text beside their
            // back arrow.
            NavigationPage.SetBackButtonTitle(this, "");

            ((App)Application.Current).OnTimedLogOpenRequested += App_OnTimedLogOpenRequested;

            newButton.Command = new Command(New_Clicked);

            Logger.Debug("Setting timer (every minute) to refresh current valid timed log tasks");
            // A due time of 0 runs the first refresh at once, then every 60 * 1000 = 60000 ms; the
            // callback runs on a thread-pool thread.
            _refreshTimer = new Timer(Refresh, null, 0, 60 * 1000);

            ((App)Application.Current).PageSelectionChanged(PageType.TimedLogs);
        }

        private void App_OnTimedLogDisposeEventRegistration()
        {
            Dispose();
        }

        /// <summary>
        /// The body runs on the main thread because it reads the view model's collection and may
        /// show an alert or navigate.
        /// </summary>
        private void App_OnTimedLogOpenRequested(int timedLogId, bool refresh = true)
        {
            App.RunOnMainThread(() =>
            {
                // The summary is found by its CurrentTask.Id and the first match wins; an ID with
                // no summary is only logged.
                var log = ViewModel.TimedLogTasks.FirstOrDefault(x => x.CurrentTask.Id == timedLogId);

                if (log == null)
                {
                    Logger.Info($"Timed Log for ID {timedLogId} from alarm does not exist in ViewModel.");
                    return;
                }

                if(!ViewModel.IsActive(log.CurrentTask))
                {
                    this.Alert("Not Available", "This timed log is not active.", "OK");
                }
                else
                {
                    ShowTimedLogTask(log.CurrentTask);
                }
            });
        }

        /// <summary>
        /// The view model refresh runs after the poll and any sync have finished, so the list shows
        /// synced data; poll or sync exceptions are logged and the refresh still runs.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            #region Initial Sync Command

            try
            {
                Logger.Info($"OnAppearing() check for Log Changes on API...");
                var needsSync = await ViewModel?.PollLogChanges();

                if (needsSync)
                {
                    Logger.Info("Data Sync is needed - Log Changes found!");
                    await ViewModel?.Sync();
                }
                else
                {
                    Logger.Info("No log changes required");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Issue encountered OnAppearing: {e}");
            }

            #endregion

            ViewModel.Refresh();
        }
        #region Timer

        /// <summary>
        /// The state argument required by the TimerCallback signature is null here and ignored.
        /// </summary>
        private void Refresh(object timer)
        {
            ViewModel?.Refresh();
        }

        #endregion Timer

        #region Event Handlers

        /// <summary>
        /// Runs as newButton's command, and the start page opens only after the clock check and
        /// then the time zone check pass.
        /// </summary>
        public void New_Clicked()
        {
            var systemTimeService = ServiceLocator.Current.Resolve<ISystemTimeService>();
            var customerInfoService = ServiceLocator.Current.Resolve<ICustomerInfoService>();

            //check if user's phone datetime is not configured to be automatic
            if (!systemTimeService.IsSystemTimeValid)
            {
                Logger.Warn("System clock is not valid. Unable to create new timed log task. User alerted.");
                this.Alert(AppResources.NotAvailable, AppResources.ClockInvalidTimedLogAlert, AppResources.OkButtonLabel);
                return;
            }

            //check if user's smartphone timezone is incorrect
            if (!customerInfoService.IsSystemTimeZoneValid())
            {
                var deviceTimeZone = TimeHelper.SystemTimeZone;
                var expectedTimeZone = customerInfoService.GetCustomerInfoTimeZone();
                Logger.Warn($"Time zone on device ({deviceTimeZone}) does not match expected time zone ({expectedTimeZone}). Unable to open checklist. User alerted.");
                var message = string.Format(AppResources.TimeZoneMessage, deviceTimeZone, expectedTimeZone);
                this.Alert(AppResources.IntervalAlertTitle, message, AppResources.OkButtonLabel);
                return;
            }

            var page = new TimedLogStartPage();
            // The push is not awaited, and the empty continuation ignores its outcome.
            Navigation.PushAsync(page).ContinueWith(t => { });
        }
        /// <summary>
        /// Every path past the null check clears the selection so the same row can be tapped again;
        /// clearing raises this event again with a null item, which the first check returns on.
        /// </summary>
        public void Task_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;

            var systemTimeService = ServiceLocator.Current.Resolve<ISystemTimeService>();
            var customerInfoService = ServiceLocator.Current.Resolve<ICustomerInfoService>();

            //check if user's phone datetime is not configured to be automatic
            if (!systemTimeService.IsSystemTimeValid)
            {
                Logger.Warn("System clock is not valid. Unable to open timed log task. User alerted.");
                this.Alert(AppResources.NotAvailable, AppResources.ClockInvalidTimedLogAlert, AppResources.OkButtonLabel);
                ((ListView)sender).SelectedItem = null;
                return;
            }

            //check if user's smartphone timezone is incorrect
            if (!customerInfoService.IsSystemTimeZoneValid())
            {
                var deviceTimeZone = TimeHelper.SystemTimeZone;
                var expectedTimeZone = customerInfoService.GetCustomerInfoTimeZone();
                Logger.Warn($"Time zone on device ({deviceTimeZone}) does not match expected time zone ({expectedTimeZone}). Unable to open checklist. User alerted.");
                var message = string.Format(AppResources.TimeZoneMessage, deviceTimeZone, expectedTimeZone);
                this.Alert(AppResources.IntervalAlertTitle, message, AppResources.OkButtonLabel);
                ((ListView)sender).SelectedItem = null;
                return;
            }

            // The selected item is expected to be a TimedLogTaskSummaryViewModel, the type whose
            // CurrentTask the active check reads.
            var task = e.SelectedItem as TimedLogTaskSummaryViewModel;

            if (!ViewModel.IsActive(task.CurrentTask))
            {
                this.Alert("Not Available", "This timed log is not active.", "OK");
            }
            else
            {
                App.RunOnMainThread(() =>
                {
                    ShowTimedLogTask(task.CurrentTask);
                });
            }

            (sender as ListView).SelectedItem = null;
        }
        #endregion Event Handlers
        private async void ShowTimedLogTask(TimedLogTask task)
        {
            // This stops a second entry page being stacked, for example when an alarm request
            // arrives while one is already on top.
            if (Navigation.NavigationStack.LastOrDefault() is TimedLogTaskEntryPage)
                return;

            var page = new TimedLogTaskEntryPage();

            // ContinueWith without a scheduler runs Init with the chosen task on a thread-pool
            // thread once the push task has finished, so the entry page's view model is filled
            // after the page is on the stack.
            await Navigation.PushAsync(page).ContinueWith(t =>
            {
                (page.BindingContext as TimedLogTaskEntryViewModel).Init(task);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes the view model if one is set.
        /// </summary>
        public void Dispose()
        {
            ViewModel?.Dispose();
        }
    }
}
