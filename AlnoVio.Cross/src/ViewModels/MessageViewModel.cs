/*
 * Shows one client message and records the user's acknowledgement of it. Init marks the presenter
 * touched, copies its title, description, sender, date and response-required flag into bindable
 * properties with fallback text, then raises notifications for all of them. Acknowledged runs
 * afterwards: it checks that a required response is present, pushes the message and the typed
 * ClientResponse through the message service, and returns the outcome as a bool. The _isSubmitted
 * flag is shared between the two, so a call made while a push is still awaiting returns false.
 */
using System;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using AlnoVio.Cross.Presenters;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Models.Message;
using Xamarin.Forms;
using LabelHtml.Forms.Plugin.Abstractions;

namespace AlnoVio.Cross.ViewModels
{
    public class MessageViewModel : BaseViewModel
    {
        private readonly IApp _app;
        private readonly ITimeService _timeService;
        private readonly IMessageService _messageService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IDialogService _dialogService;

        private string _title;
        private HtmlLabel _htmlString;
        private string _description;
        private string _sentBy;
        private string _date;
        private string _clientResponse;

        /// <summary>
        /// True only while Acknowledged awaits the push; Init also resets it to false.
        /// </summary>
        private bool _isSubmitted;
        private bool _clientResponseRequired;

        private ClientMessagePresenter SelectedMessage { get; set; }

        /// <summary>
        /// The setter raises no change notification; Show raises one for it once after Init.
        /// </summary>
        public string ClientResponse
        {
            get { return _clientResponse; }
            set { _clientResponse = value; }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public HtmlLabel HtmlString
        {
            get { return _htmlString; }
            set
            {
                _htmlString = value;
                OnPropertyChanged("HtmlString");
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public string SentBy
        {
            get { return _sentBy; }
            set
            {
                _sentBy = value;
                OnPropertyChanged("SentBy");
            }
        }

        public string Date
        {
            get { return _date; }
            set
            {
                _date = value;
                OnPropertyChanged("Date");
            }
        }

        public bool ClientResponseRequired
        {
            get { return _clientResponseRequired; }
            set { 
                _clientResponseRequired = value;
                OnPropertyChanged("ClientResponseRequired");
            }
        }

        public MessageViewModel(ISettingsService settingsService, IApp app, ITimeService timeService, IMessageService messageService, IDeviceInfoService deviceInfoService, IDialogService dialogService) : base(settingsService)
        {
            _app = app;
            _timeService = timeService;
            _messageService = messageService;
            _deviceInfoService = deviceInfoService;
            _dialogService = dialogService;
        }

        public void Init(ClientMessagePresenter message)
        {
            SelectedMessage = message;
            SelectedMessage.Touch();
            // The fallbacks apply when the presenter or its nested message member is null; for
            // example, a message with a null Description shows "No Description" as plain text and
            // in the HTML label.
            Title = SelectedMessage?.Title ?? "Title Not Found";

            Description = SelectedMessage?.Message?.Description ?? "No Description";
            SentBy = SelectedMessage?.Message?.SentBy ?? "N/A";
            Date = SelectedMessage?.Date.ToString() ?? "No Date Found";
            _isSubmitted = false;
            // A new HtmlLabel is created on each Init and given the description as its text.
            HtmlString = new LabelHtml.Forms.Plugin.Abstractions.HtmlLabel();
            HtmlString.Text = Description;
            ClientResponseRequired = SelectedMessage?.ResponseRequired ?? false;

            // Show re-raises every bound property, including ClientResponse and SelectedMessage,
            // whose setters raise nothing, so the view picks up the new message in one pass.
            Show();
        }

        private void Show()
        {
            OnPropertyChanged("Title");
            OnPropertyChanged("Date");
            OnPropertyChanged("Description");
            OnPropertyChanged("SentBy");
            OnPropertyChanged("HtmlString");
            OnPropertyChanged("ClientResponse");
            OnPropertyChanged("SelectedMessage");
            OnPropertyChanged("ClientResponseRequired");
        }
        
        /// <summary>
        /// Returns false when a submission is in progress, when a required response is empty, or
        /// when the presenter carries no ClientMessage; an exception from the push is logged and
        /// shown in an alert instead of propagating.
        /// </summary>
        public async Task<bool> Acknowledged(ClientMessagePresenter message)
        {
            bool valid = false;
            if (_isSubmitted)
            {
                Logger.Info("Acknowledged() has already been selected. Returning.....");
                return valid;
            }

            // IsNullOrEmpty is used, so a whitespace-only response passes this check.
            if (ClientResponseRequired && string.IsNullOrEmpty(ClientResponse))
            {

                await _dialogService.DisplayAlertAsync(AppResources.MessageRequiredInputs, null,
                    AppResources.OkButtonLabel);
                return valid;
            }

            ClientMessage ackedMessage = message?.Message;
            if (ackedMessage != null)
            {
                // Set before the await so a second tap during the push is stopped by the guard
                // above.
                _isSubmitted = true;
                try
                {
                    valid = true;
                    await _messageService.PushMessageEntry(ackedMessage, ClientResponse);

                }
                catch (Exception e)
                {
                    Logger.Error($"Error saving acknowledgement - {e.Message} ");
                    await _dialogService.DisplayAlertAsync(AppResources.TimedLogsSaveError, null,
                        AppResources.OkButtonLabel);
                }
            }
            // Cleared after the push completes or its exception is handled, so the user can
            // acknowledge again.
            _isSubmitted = false;
            return valid;
        }
    }
}
