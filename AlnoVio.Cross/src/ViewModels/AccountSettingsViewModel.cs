/*
 * Backs an account settings screen that registers the device in one of two ways: by typed account
 * name, username and password, or by a scanned QR text holding an account and a token. It can also
 * generate a six-digit one-time code and register it with the server. Stored credentials are read
 * from settings for the device platform, and both kinds of save are handed to the authentication
 * service. That service's authentication and sync events are relayed to the app object, while the
 * app's own events drive Refresh and the busy and synchronizing flags. Both save commands are
 * gated on IsBusy and IsSynchronizing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models.PushNotification;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.Views;
using ZXing;

namespace AlnoVio.Cross.ViewModels
{
    public class AccountSettingsViewModel : BaseViewModel
    {
        private readonly IMaintenanceService _maintenanceService;
        private readonly IApiDataService _dataService;
        private readonly IApp _app;
        private readonly ICustomerInfoService _customerInfoService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IBluetoothService _bluetoothService;
        private readonly IDialogService _dialogService;
        private readonly IAuthenticationService _authenticationService;
        /// <summary>
        /// Filled by ParseScanResult from the scanned text and passed with the displayed account
        /// name to the authentication service's QR save.
        /// </summary>
        private string _QR_AuthToken;
        private string _QR_Account;
        private bool _QR_Available;
        private bool _promptingForPin = false;
        private string _username;
        private string _password;
        private string _accountName;
        bool accountLocked;
        private bool _isSynchronizing;
        private string _statusMessage;
        private bool _disableShowPassword;
        private AsyncCommand _saveCommand;
        private AsyncCommand _qrSaveCommand;

        /// <summary>
        /// All three fields must be non-empty before a credential save is allowed.
        /// </summary>
        public override bool IsValid => !string.IsNullOrEmpty(AccountName) 
                        && !string.IsNullOrEmpty(Username) 
                        && !string.IsNullOrEmpty(Password);

        public string QR_AuthToken
        {
            get { return _QR_AuthToken; }
            set
            {
                _QR_AuthToken = value;
                OnPropertyChanged(nameof(QR_AuthToken));
            }
        }
        public string QR_Account {
            get { return _QR_Account; }
            set
            {
                _QR_Account = value;
                OnPropertyChanged(nameof(QR_Account));
            }
        }

        /// <summary>
        /// Every assignment in this class sets false: the constructor, ShowPinModal and HideModal.
        /// </summary>
        public bool QR_Available
        {
            get { return _QR_Available; }
            set
            {
                _QR_Available = value;
                OnPropertyChanged(nameof(QR_Available));
            }
        }

        /// <summary>
        /// Starts true; ShowPinModal sets it false and HideModal sets it back, so it moves opposite
        /// to PromptingForPin in those two methods.
        /// </summary>
        private bool _notScanning = true;
        public bool NotScanning
        {
            get { return _notScanning; }
            set
            {
                _notScanning = value;
                OnPropertyChanged(nameof(NotScanning));
            }
        }

        public bool PromptingForPin
        {
            get { return _promptingForPin;  }
            set
            {
                _promptingForPin = value;
                OnPropertyChanged(nameof(PromptingForPin));
            }
        }

        /// <summary>
        /// Reading SaveCommand in these setters creates the command on first use, so assigning a
        /// field before any binding still works.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                OnPropertyChanged(nameof(Username));
                // Raising CanExecute from each field lets the save button enable as soon as all
                // three are filled.
                SaveCommand.ChangeCanExecute();
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
                SaveCommand.ChangeCanExecute();
            }
        }

        public string AccountName
        {
            get { return _accountName; }
            set
            {
                _accountName = value;
                OnPropertyChanged(nameof(AccountName));
                SaveCommand.ChangeCanExecute();
            }
        }

        public bool AccountLocked
        {
            get { return accountLocked; }
            set
            {
                accountLocked = value;
                OnPropertyChanged(nameof(AccountLocked));
            }
        }

        public bool IsSynchronizing
        {
            get { return _isSynchronizing; }
            set
            {
                _isSynchronizing = value;
                OnPropertyChanged(nameof(IsSynchronizing));
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public bool DisableShowPassword
        {
            get { return _disableShowPassword; }
            set
            {
                _disableShowPassword = value;
                OnPropertyChanged(nameof(DisableShowPassword));
            }
        }

        /// <summary>
        /// Reads settings again on every access and falls back to an empty AccountSettings when
        /// none is stored for the platform, so Refresh's repeated reads never get null.
        /// </summary>
        public AccountSettings Credentials
        {
            get
            {
                return Settings.GetAccountSettings(_deviceInfoService.Platform) ?? new AccountSettings();
            }
        }

        /// <summary>
        /// Both commands are created lazily on first access; their CanExecute results update only
        /// when ChangeCanExecute is called.
        /// </summary>
        public AsyncCommand SaveCommand => _saveCommand ?? (_saveCommand = new AsyncCommand(Save, CanSave, this));
        public AsyncCommand QRSaveCommand => _qrSaveCommand ?? (_qrSaveCommand = new AsyncCommand(QR_Save, CanSaveQR, this));
        
        /// <summary>
        /// Only _app and _authenticationService are null-checked before their events are
        /// subscribed; the other services are stored as given.
        /// </summary>
        public AccountSettingsViewModel(IAuthenticationService authService, ISettingsService settingsService, IApiDataService dataService, 
            IMaintenanceService maintenanceService, IApp app, 
            ICustomerInfoService customerInfoService, IDeviceInfoService deviceInfoService, IBluetoothService bluetoothService,
            IDialogService dialogService)
            : base(settingsService)
        {
            _authenticationService = authService;
            _dataService = dataService;
            _maintenanceService = maintenanceService;

            _app = app;
            _customerInfoService = customerInfoService;
            _deviceInfoService = deviceInfoService;
            _bluetoothService = bluetoothService;
            _dialogService = dialogService;

            //base events.
            if (_app != null)
            {
                _app.OnAuthenticationChanged += App_OnAuthenticationChanged;
                _app.OnTokenRefresh += App_OnTokenRefresh;
                _app.OnSynchronizationStarted += App_OnSynchronizationStarted;
                _app.OnSynchronizationCompleted += App_OnSynchronizationCompleted;
            }
            //auth service events
            if (_authenticationService != null)
            {
                _authenticationService.OnAuthenticationServiceChanged += App_OnAuthAuthenticationChanged;
                _authenticationService.OnSynchronizationCompleted += App_OnAuthSynchronizationCompleted;
                _authenticationService.OnSynchronizationStarted += App_OnAuthSynchronizationStarted;
            }
            // Puts the modal state in the same closed state HideModal produces, but without
            // calling Show.
            PromptingForPin = false;
            NotScanning = true;
            QR_Available = false;
            ModalTitle = AppResources.OneTimeCode;
        }
        /// <summary>
        /// Relays the authentication service's change to the app object with both flags unchanged.
        /// </summary>
        private void App_OnAuthAuthenticationChanged(bool authenticated, bool userOrAccountChanged)
        {
            _app.DispatchAuthenticationChanged(authenticated, userOrAccountChanged);
        }

        private void App_OnAuthSynchronizationCompleted()
        {
            _app.DispatchSynchronizationCompleted();
        }

        /// <summary>
        /// Passes this view model as sender, which is why App_OnSynchronizationStarted can tell its
        /// own syncs apart.
        /// </summary>
        private void App_OnAuthSynchronizationStarted()
        {
            _app.DispatchSynchronizationStarted(this);

        }

        /// <summary>
        /// Reloads displayed credentials on any authentication change, whatever the two flags say.
        /// </summary>
        private void App_OnAuthenticationChanged(bool authenticated, bool userOrAccountChanged)
        {
            Refresh();
        }

        /// <summary>
        /// As an async void handler it cannot be awaited by whoever raises the event. A false
        /// validation is dispatched as signed out with no user or account change. After
        /// ConfigureAwait(false), the dispatch may run off the original context.
        /// </summary>
        private async void App_OnTokenRefresh()
        {
            var validToken = await _dataService.ValidateTokenWithServer().ConfigureAwait(false);
            if (!validToken)
            {
                _app.DispatchAuthenticationChanged(false, false);
            }
        }

        /// <summary>
        /// With the default null sender, null differs from this type, so IsSynchronizing becomes
        /// true.
        /// </summary>
        private void App_OnSynchronizationStarted(object sender = null)
        {
            IsBusy = true;
            // IsSynchronizing stays false when this view model itself started the sync, so only
            // syncs from elsewhere show as synchronizing.
            IsSynchronizing = sender?.GetType() != this.GetType();

            StatusMessage = "Synchronizing data";
        }

        /// <summary>
        /// Clears both flags set at sync start, which lets CanSave and CanSaveQR pass again.
        /// </summary>
        private void App_OnSynchronizationCompleted()
        {
            StatusMessage = "Synchronize complete.";
            IsSynchronizing = false;
            IsBusy = false;
        }

        /// <summary>
        /// Each of the three credential setters calls SaveCommand.ChangeCanExecute, so the save
        /// button is re-evaluated after every assignment here.
        /// </summary>
        public void Refresh()
        {
            Username = Credentials.Username;
            Password = Credentials.Password;

            // When the stored account name is empty, the locked placeholder text is shown; the "??
            // QR_Account" branch never runs because the name was just checked to be non-empty.
            AccountName = !string.IsNullOrEmpty(Credentials.AccountName) ? Credentials.AccountName ?? QR_Account : AppResources.LockedEntryValue;

            // Uses the stored name, not the displayed one, because the displayed value is the
            // placeholder when locked.
            AccountLocked = string.IsNullOrWhiteSpace(Credentials.AccountName);
            // Compares the displayed AccountName after the placeholder substitution, so a locked
            // account is compared using the placeholder text.
            DisableShowPassword = AccountName == "norvanix";
        }

        private string _oneTimeCode;

        /// <summary>
        /// Setting this raises no change notification; Show() raises it together with the modal
        /// title and message.
        /// </summary>
        public string OneTimeCode
        {
            get
            {
                return _oneTimeCode;
            }
            set
            {
                _oneTimeCode = value;
            }
        }

        private string _modalTitle;
        public string ModalTitle
        {
            get { return _modalTitle; }
            set
            {
                _modalTitle = value;
                OnPropertyChanged(nameof(ModalTitle));
            }
        }

        private string _modalMessage;
        public string ModalMessage
        {
            get { return _modalMessage; }
            set
            {
                _modalMessage = value;
                OnPropertyChanged(nameof(ModalMessage));
            }
        }

        /// <summary>
        /// Raises change notifications for all three modal properties together. This is the only
        /// way OneTimeCode's change reaches the view, because its setter raises none.
        /// </summary>
        public void Show()
        {
            OnPropertyChanged("OneTimeCode");
            OnPropertyChanged("ModalTitle");
            OnPropertyChanged("ModalMessage");
        }

        /// <summary>
        /// On failure the code is cleared before Show, so the view gets an empty code with the
        /// failure message. On success, the code stored earlier by RandomCodeString stays visible.
        /// </summary>
        public void ShowPinModal(bool success)
        {
            Logger.Info("Showing Pin Modal...");
              
                if(success)
                {
                    ModalMessage = AppResources.CodeToExpireMessage;
                }
                else
                {
                    ModalMessage = AppResources.OneCodeFailureMessage;
                    OneTimeCode = "";
                }

            Show();

            PromptingForPin = true;
            NotScanning = false;
            QR_Available = false;
        }

        /// <summary>
        /// Leaves OneTimeCode and ModalMessage as they are; Show re-publishes them alongside the
        /// closed modal state.
        /// </summary>
        public void HideModal()
        {
            Logger.Info("Closing Pin Modal");
            PromptingForPin = false;
            NotScanning = true;
            QR_Available = false;

            Show();
        }

        /// <summary>
        /// Generates the code first, which also stores it in OneTimeCode, and only then registers
        /// it. The finally hides the loading dialog and clears IsBusy even if registration throws,
        /// and the exception then reaches the caller.
        /// </summary>
        public async Task<bool> GenerateOneTimeCode()
        {
            string newCode = null;

            newCode = RandomCodeString();

            _dialogService.ShowLoading("Registering Device...");
            IsBusy = true;
            bool result;
            try
            {
                // If _dataService is null the awaited task is null and the await throws.
                result = await _dataService?.RegisterOneTimeCode(newCode);

                var settings = AlnoVio.Cross.Services.ServiceLocator.Current.Resolve<ISettingsService>();
                // The flag is set whether or not registration succeeded.
                settings?.AddOrUpdate("OneTimeEntryRefresh", true);
            }
            finally
            {
                _dialogService.HideLoading();
                IsBusy = false;
            }

            return result;
        }

        private string RandomCodeString()
        {
            // Create random number, between 0 and 999999
            int randomNumber;
            // Uses a cryptographic generator, so the six digits come from the platform's secure
            // random source.
            using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                rng.GetBytes(bytes);
                // Worked example: uniform 32-bit value modulo 1000000, e.g. 4294967295 % 1000000 =
                // 967295, always in 0..999999. The modulo gives a very slight bias toward lower
                // values.
                randomNumber = (int)(BitConverter.ToUInt32(bytes, 0) % 1000000);
            }

            // Pad the number to 6 digits, and send to page
            string codeString = randomNumber.ToString("000000");

            Logger.Info("Generated Pin.");
            // Stored without notification; ShowPinModal's call to Show publishes it.
            OneTimeCode = codeString;

            return (codeString);
        }

        /// <summary>
        /// A null or empty scanned text returns false without touching QR_Account or QR_AuthToken.
        /// </summary>
        public async Task<bool> ParseScanResult (Result result)
        {
            var results = result.Text;
            Logger.Info("Parsing Scan Results.");
            // Expects "account,token"; anything after a second comma is ignored, and text without
            // a comma is rejected.
            if (!string.IsNullOrEmpty(results) && results.Contains(","))
            {
                // Example: "acct,tok" gives QR_Account "acct" and QR_AuthToken "tok". A text
                // ending in a comma, such as "acct,", gives an empty token.
                var strArr = results.Split(',');
                QR_Account = strArr[0];
                QR_AuthToken = strArr[1];
                Logger.Info("Loading QR Account: " + QR_Account);

                
                // Saving is started straight from the scan, so the result is true once the save
                // ran, not whether it succeeded.
                await QRSaveCommand.ExecuteAsync(null);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike CanSaveQR, also requires all three typed fields, since the QR path takes its
        /// token from the scan.
        /// </summary>
        private bool CanSave()
        {
            return IsValid && !IsSynchronizing && !IsBusy;
        }

        private bool CanSaveQR ()
        {
            return !IsSynchronizing && !IsBusy;
        }

        /// <summary>
        /// Repeats the busy and validity checks inside, so a call while busy does nothing and
        /// incomplete fields produce an alert instead of a save. Exceptions from the authentication
        /// service are not caught and propagate after the finally.
        /// </summary>
        private async Task Save()
        {
            if (IsBusy)
                return;

            if (!IsValid)
            {
                await _dialogService.DisplayAlertAsync(AppResources.LoginInvalid ,AppResources.LoginFailed, AppResources.OkButtonLabel);
                return;
            }

            IsBusy = true;
            _dialogService.ShowLoading("Registering Device...");

            try
            {
                // ConfigureAwait(false) means the following lines may run off the UI thread.
                await _authenticationService
                    .Save(AccountName, Username, Password)
                    .ConfigureAwait(false);
            }
            finally
            {
                IsBusy = false;
                _dialogService.HideLoading();
            }
        }

        /// <summary>
        /// No loading dialog is shown, unlike Save. Every failure is logged and swallowed, so the
        /// awaiting ParseScanResult always completes normally.
        /// </summary>
        private async Task QR_Save()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            
            try
            {
                var results = await
                        _authenticationService
                            .QR_Save(AccountName, QR_AuthToken, QR_Account)
                            .ConfigureAwait(false);
                // Any result other than true, including false, cancels scheduled notifications.
                if(results != true)
                {
                    _maintenanceService?.CancelNotifications();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                // Clearing IsBusy is wrapped so an exception raised by its change handlers is
                // logged rather than escaping the finally.
                try
                {
                    IsBusy = false;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                }
            }
        }
        /// <summary>
        /// Called on busy changes so the save button's enabled state follows IsBusy.
        /// </summary>
        protected override void OnIsBusyChanged()
        {
            base.OnIsBusyChanged();

            // Only SaveCommand is refreshed on busy changes; QRSaveCommand's CanExecute is not
            // re-raised here.
            SaveCommand?.ChangeCanExecute();
        }
    }
}
