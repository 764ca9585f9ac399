/*
 * Backs a message list screen. Messages holds one presenter per message fetched from the message
 * service, and SelectedMessage holds the user's pick. Refresh drives the screen: with fullRefresh
 * it first checks the API, validates tokens and syncs entries and definitions, then starts
 * LoadMessages without awaiting it, hides the loading indicator and calls Show. The bound refresh
 * command always takes the full path. Show and ClearSelection only raise change notifications for
 * the two bound properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using AlnoVio.Cross.Presenters;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Models.Message;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using Xamarin.Forms;

namespace AlnoVio.Cross.ViewModels
{
    public class MessageSelectionViewModel : BaseViewModel
    {

        private readonly IApp _app;
        private readonly ITimeService _timeService;
        private readonly IMessageService _messageService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IApiDataService _dataService;
        private readonly IDialogService _dialogService;

        public AlnoVio.Cross.Presenters.ClientMessagePresenter SelectedMessage { get; set; }
        /// <summary>
        /// Created once, then only cleared and refilled, so bindings keep one instance throughout.
        /// </summary>
        public ObservableCollection<AlnoVio.Cross.Presenters.ClientMessagePresenter> Messages { get; set; } = new ObservableCollection<ClientMessagePresenter>();

        private ICommand _refreshCommand;

        public ICommand RefreshCommand
        {
            // The bound command always performs a full refresh.
            get { return _refreshCommand = _refreshCommand ?? new Command(() => Refresh(true)); }
        }

        public MessageSelectionViewModel(ISettingsService settingsService,
                                      IApp app,
                                      ITimeService timeService,
                                      IMessageService messageService,
                                      IDeviceInfoService deviceInfoService,
                                      IApiDataService dataService,
                                      IDialogService dialogService) : base(settingsService)
        {
            _app = app;
            _timeService = timeService;
            _messageService = messageService;
            _deviceInfoService = deviceInfoService;
            _dataService = dataService;
            _dialogService = dialogService;

        }

        /// <summary>
        /// As async void it cannot be awaited by callers. The list is cleared only after the fetch
        /// returns, so the old messages stay visible meanwhile. A null result leaves the list
        /// empty.
        /// </summary>
        public async void LoadMessages()
        {
            var messages = await _messageService.GetMessages(true);
            Messages.Clear();

            if (messages == null)
                return;

            foreach (var message in messages)
            {
                // One presenter per message, in the order the service returns them.
                Messages.Add(new ClientMessagePresenter(message));
            }
        }

        /// <summary>
        /// A full refresh checks reachability, validates tokens, pushes local entries, then pulls
        /// message definitions only if the push succeeded. Without connectivity an alert is shown
        /// instead. Every path except sign-out then reloads messages.
        /// </summary>
        public async void Refresh(bool fullRefresh = false)
        {
            if (fullRefresh)
            {
                var isReachable = false;

                try
                {
                    // A reachability check that throws counts as unreachable.
                    isReachable = await _deviceInfoService?.IsApiReachable();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.StackTrace);
                }

                if (isReachable)
                {
                    try
                    {
                        Logger.Info("Validating token prior to refreshing task and response data.");
                        // A false result is only logged and the refresh goes on; only an
                        // UnauthorizedAccessException from this call signs the user out.
                        bool validToken = await _dataService.RefreshTokens(forceRefresh: false);
                        Logger.Info($"Is token valid: {validToken}");
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Logger.Error("Refresh failed while refreshing tasks! Tokens are invalid. Signing out. " + ex.Message);
                        // Tokens are reset before the authentication-changed event is raised with
                        // false, false, and the return then skips the message reload, the loading
                        // hide and Show.
                        Settings.ResetTokens();

                        ((App)Xamarin.Forms.Application.Current).DispatchAuthenticationChanged(false, false);
                        return;
                    }

                    Logger.Info("MessageSelectionViewModel.Refresh(). Full Refresh is true. Loading Message Definitions.");
                    // Passed to PullMessageDefinitions as taskCallback; it only logs the pull's
                    // result.
                    TaskCompletedCallback pullCmCustomerDefinitionCompletedCb = CustomerMessageDefinitionsCompleted;

                    // Definitions are pulled only after local entries have been pushed.
                    if ( await _messageService.PushEntries() )
                    {
                        await _messageService.PullMessageDefinitions(taskCallback: pullCmCustomerDefinitionCompletedCb);
                    }
                    else
                    {
                        // A failed push skips the definitions pull, but the messages are still
                        // reloaded below.
                        Logger.Error("Unable to pull message definitions! There was an error during the PushEntries() method.");
                    }
                }
                else
                {
                    // The alert is awaited, so the reload below starts only after the alert task
                    // completes.
                    await _dialogService?.DisplayAlertAsync(AppResources.NoConnectivityAlert, AppResources.NetworkDisconnected, AppResources.OkButtonLabel);
                }
            }

            Logger.Info("***************** starting LoadTasks()");
            // Not awaited, so HideLoading and Show() run before the new list arrives.
            LoadMessages();
        

            // Runs on every path that reaches this point, including a plain Refresh() without a
            // full refresh.
            _dialogService?.HideLoading();

            // LoadMessages is still running here, so later additions reach the view through the
            // collection's own change events rather than through this call.
            Show();
        }

        /// <summary>
        /// Matches TaskCompletedCallback; taskResult is only written to the log.
        /// </summary>
        private void CustomerMessageDefinitionsCompleted(bool taskResult)
        {
            Logger.Info($"PullCustomerMessageDefinitions have completed. Result: {taskResult}");
        }


        public void Show()
        {
            OnPropertyChanged("SelectedMessage");
            OnPropertyChanged("Messages");
        }

        public void ClearSelection()
        {
            // Unlike Show, this notifies only SelectedMessage after setting it to null.
            SelectedMessage = null;
            OnPropertyChanged("SelectedMessage");
        }

        public override void Dispose()
        {
            // Adds nothing to the base disposal.
            base.Dispose();
        }
    }
}
