/*
 * Signs the device in to an account, either with account name, username and password through Save
 * or with an invite code for a QR account through QR_Save, and also refreshes tokens and moves the
 * device to a new QR account. Both login paths run in a fixed order: authenticate through the data
 * service, clear local account data if the account changed, persist the settings, upload the
 * notification token, pull data between the sync events, start Bluetooth and raise
 * OnAuthenticationServiceChanged. MigrateAccount syncs pending data, drops the old notifications
 * and subscriptions, reruns the QR login with the sync lock held, then syncs again. The stored
 * "AccountName" setting is read and written by the QR login, the reset check and the migration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Logging;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Shows progress and error dialogs through the dialog service unless a caller passes
    /// displayGui false, as the migration path can.
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        private readonly IMaintenanceService _maintenanceService;
        private readonly IApiDataService _dataService;
        private readonly ICustomerInfoService _customerInfoService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IBluetoothService _bluetoothService;
        private readonly IDialogService _dialogService;
        private readonly ISettingsService _settings;
        private readonly IPushNotificationRegistrationService _registrationService;
        private readonly INotificationService _pnNotificationService;
        private readonly ISyncService _syncService;
        /// <summary>
        /// Set for the whole of MigrateAccount so that a second call made meanwhile returns at once
        /// instead of running a second migration.
        /// </summary>
        private bool isMigrating = false;
        /// <summary>
        /// Set for the whole of ResetToken, including its reachability waits, so that overlapping
        /// refresh requests return at once.
        /// </summary>
        private bool isRefreshing = false;
        private static int TimeOut = 60000;
        /// <summary>
        /// Depends on TimeOut being initialized first: static fields initialize in declaration
        /// order, so this is 2 * 60000 = 120000 ms, and moving it above TimeOut would make it 0.
        /// </summary>
        private static int SyncTimeOut = 2 * AuthenticationService.TimeOut;
        /// <summary>
        /// 15000 ms is the pause between sync checks in RunAuthenticationService and
        /// RunSyncProcess.
        /// </summary>
        private static int SyncShortTimeOut = 15000;
        public event SynchronizationCompleted OnSynchronizationCompleted;

        public event SynchronizationCompleted OnSynchronizationStarted;

        public event AuthenticationServiceChanged OnAuthenticationServiceChanged;
        public AccountSettings Credentials
        {
            // Never returns null: with no stored settings for this platform the caller gets a
            // fresh AccountSettings, which ResetDeviceIfAccountChanged then compares against the
            // pending login.
            get { return _settings.GetAccountSettings(_deviceInfoService.Platform) ?? new AccountSettings(); }
        }

        /// <summary>
        /// Only stores the services; no calls are made until a login, reset or migration method
        /// runs.
        /// </summary>
        public AuthenticationService(ISettingsService settingsService, IApiDataService dataService,
            IMaintenanceService maintenanceService, ICustomerInfoService customerInfoService, IDeviceInfoService deviceInfoService,
            IBluetoothService bluetoothService, IDialogService dialogService, IPushNotificationRegistrationService registrationService,
            INotificationService pnNotificationService, ISyncService syncService)
        {
            _dataService = dataService;
            _maintenanceService = maintenanceService;
            _settings = settingsService;
            _customerInfoService = customerInfoService;
            _deviceInfoService = deviceInfoService;
            _bluetoothService = bluetoothService;
            _dialogService = dialogService;
            _registrationService = registrationService;
            _pnNotificationService = pnNotificationService;
            _syncService = syncService;
        }

        /// <summary>
        /// Wraps the data service check so callers get a plain bool; the continuation reads
        /// t.Result first, so a faulted check throws from here and reaches the caller's catch block
        /// instead of returning false.
        /// </summary>
        private Task<bool> RequestAuthentication(AccountSettings pending, bool useV3)
        {
            return _dataService.CheckAuthentication(pending, useV3, false)
                .ContinueWith(t =>
                {
                    // Returns true only when the check ran to completion and itself reported true.
                    if (!t.Result || t.Status != TaskStatus.RanToCompletion || t.Exception != null)
                    {
                        return false;
                    }
                    return true;
                });
        }
        /// <summary>
        /// Same mapping as RequestAuthentication, for invite-code authentication;
        /// clearAuthHeadersIfUnsuccessful is passed straight through to the data service.
        /// </summary>
        private Task<bool> RequestQRAuthentication(string invite, string qrAccountName, bool clearAuthHeadersIfUnsuccessful = true)
        {
            return _dataService.InviteCodeAuth(invite, qrAccountName, clearAuthHeadersIfUnsuccessful)
                .ContinueWith(t =>
                {
                    if (!t.Result || t.Status != TaskStatus.RanToCompletion || t.Exception != null)
                    {
                        return false;
                    }
                    return true;
                });
        }

        /// <summary>
        /// Turns any exception from the settings store into a logged false, so Save can show the
        /// login failure dialog instead of falling into its catch block.
        /// </summary>
        private bool SaveAccountSettingsForAutomaticLogin(AccountSettings settings)
        {
            try
            {
                _settings.SaveAccountSettings(settings, _deviceInfoService?.Platform, false);

                return true;
            }
            catch(Exception ex)
            {
                Logging.Logger.Error("Error saving account setings for automatic login: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Like SaveAccountSettingsForAutomaticLogin, but also records the QR account under
        /// "AccountName", the key that ResetDeviceIfQRAccountChanged and MigrateAccount read on
        /// later runs.
        /// </summary>
        private bool SaveQRAccountSettingsForAutomaticLogin(AccountSettings settings, string qrAccount)
        {
            try
            {
                _settings.SaveAccountSettings(settings, _deviceInfoService?.Platform, false);
                _settings.AddOrUpdate("AccountName", qrAccount, null);

                return true;
            }
            catch (Exception ex)
            {
                Logging.Logger.Error("Error saving account setings for automatic login: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Each stage returns false as soon as it fails, with an alert when displayGui is set; the
        /// data pull, Bluetooth start and change event run only after every earlier stage has
        /// succeeded. The finally block hides the loading dialog on every path, including the early
        /// returns.
        /// </summary>
        public async Task<bool> QR_Save(string AccountName, string QR_AuthToken, string QR_Account, bool displayGui = true, bool clearAuthHeadersIfUnsuccessful = true)
        {
            bool success = false;
            try
            {
                if(displayGui)
                    _dialogService.ShowLoading(AppResources.Authenticating);
                // Only the account name is known for a QR login, so username and password stay
                // null in what gets saved.
                AccountSettings pending = new AccountSettings(AccountName, null, null);

                // ensure the the API is available prior to authenticating
                var acctUrl = _deviceInfoService.GetBaseUrl(QR_Account);
                // Up to three immediate reachability checks with no pause between them; the base
                // URL above is only used in the error log.
                for (int a = 0; a < 3; a++)
                {
                    success = await _deviceInfoService.IsApiReachable(QR_Account);
                    if (success)
                        break;
                }
                if (!success)
                {
                    Logger.Error("Unable to communicate with the API " + acctUrl + " Is WIFI enabled?");
                    if(displayGui)
                    {
                        _dialogService.HideLoading();
                        await _dialogService.DisplayAlertAsync(AppResources.NoConnectivityAlert, AppResources.LoginFailed, AppResources.OkButtonLabel);
                    }
                    return success;
                }

                // With clearAuthHeadersIfUnsuccessful false, as RunAuthenticationService passes
                // it, a failed invite check leaves the data service's auth headers in place.
                success = await RequestQRAuthentication(QR_AuthToken, QR_Account, clearAuthHeadersIfUnsuccessful);

                if (!success)
                {
                    if (displayGui)
                    {
                        _dialogService.HideLoading();
                        await _dialogService.DisplayAlertAsync(AppResources.QRInvalid, AppResources.LoginFailed, AppResources.OkButtonLabel);
                    }
                    return success;
                }

                // Runs after authentication succeeds, so the account's local data is cleared only
                // once the new account is known to be valid.
                success = await ResetDeviceIfQRAccountChanged(QR_Account);
                if (!success)
                {
                    if (displayGui)
                    {
                        _dialogService.HideLoading();
                        await _dialogService.DisplayAlertAsync(AppResources.LoginInvalid, AppResources.LoginFailed, AppResources.OkButtonLabel);
                    }
                    return success;
                }

                // Saved only after any reset, so ClearAllAccountData in the reset step cannot run
                // after the new settings are stored.
                success = SaveQRAccountSettingsForAutomaticLogin(pending,QR_Account);
                if (!success)
                {
                    if (displayGui)
                    {
                        _dialogService.HideLoading();
                        await _dialogService.DisplayAlertAsync(AppResources.LoginInvalid, AppResources.LoginFailed, AppResources.OkButtonLabel);
                    }
                    return success;
                }

                // The token upload result is only logged; a failed upload does not stop the login.
                bool tokenResult = await _dataService.UploadNotificationToken();
                Logger.Info($"Result of sending notification token to the server. Success: {tokenResult}");

                // Listeners get the started event right before the pull and the completed event
                // only if PullData returns without throwing.
                OnSynchronizationStarted?.Invoke();
                await _maintenanceService.PullData(false);
                OnSynchronizationCompleted?.Invoke();

                _bluetoothService.Start();

                // Written again after the data pull, with a different third argument than the
                // write in SaveQRAccountSettingsForAutomaticLogin.
                _settings.AddOrUpdate("AccountName", QR_Account, string.Empty);

                var platform = _deviceInfoService.Platform;
                // The second argument is always true for a QR login, whereas Save works it out
                // from the stored credentials.
                OnAuthenticationServiceChanged?.Invoke(true, true);
            }
            catch (Exception e)
            {
                // Any exception after a successful stage leaves success at that stage's value, so
                // the method can return true even though this path was taken.
                Logger.Error($"Error attempting to save auth - {e.Message}");
                if (displayGui)
                {
                    _dialogService.HideLoading();
                    await _dialogService.DisplayAlertAsync(AppResources.LoginInvalid, AppResources.LoginFailed,
                        AppResources.OkButtonLabel);
                }
            }
            finally
            {
                if (displayGui)
                    _dialogService.HideLoading();
            }
            return success;
        }
        /// <summary>
        /// Returns nothing; the outcome is visible only through the alerts and the
        /// OnAuthenticationServiceChanged event.
        /// </summary>
        public async Task Save(string AccountName, string Username, string Password)
        {
            try
            {
                _dialogService.ShowLoading(AppResources.Authenticating);
                // A null argument throws here, which the catch block reports as an invalid login.
                string name = AccountName.Trim();
                string username = Username.Trim();
                string password = Password.Trim();
                AccountSettings pending = new AccountSettings(name, username, password);

                // Uses the V3 check, and does not ask the data service to replace tokens, unlike
                // the re-authentication in ResetDeviceIfAccountChanged.
                if (!await RequestAuthentication(pending, true))
                {

                    _dialogService.HideLoading();
                    await _dialogService.DisplayAlertAsync(AppResources.LoginInvalid, AppResources.LoginFailed, AppResources.OkButtonLabel);                    
                    return;
                }

                // Credentials is read before the pending settings are saved, so it still holds the
                // account that was signed in before this login.
                if (!await ResetDeviceIfAccountChanged(Credentials, pending))
                {

                    _dialogService.HideLoading();
                    await _dialogService.DisplayAlertAsync(AppResources.LoginInvalid, AppResources.LoginFailed, AppResources.OkButtonLabel);
                    return;
                }

                // After a reset the local data is already cleared, so a failure here leaves the
                // device with no stored account.
                if (!SaveAccountSettingsForAutomaticLogin(pending))
                {              

                    _dialogService.HideLoading();
                    await _dialogService.DisplayAlertAsync(AppResources.LoginInvalid, AppResources.LoginFailed, AppResources.OkButtonLabel);

                    return;
                }                

                bool tokenResult = await _dataService.UploadNotificationToken();
                Logger.Info($"Result of sending notification token to the server. Success: {tokenResult}");

                OnSynchronizationStarted?.Invoke();                
                await _maintenanceService.PullData(false);
                OnSynchronizationCompleted?.Invoke();

                _bluetoothService.Start();

                var platform = _deviceInfoService.Platform;
                // Read after the new settings were saved, so Credentials now returns the pending
                // login.
                AppCredentials appCreds = _settings.GetCredentials(platform);
                // isFirstUse is true when the saved login differs from the credentials the
                // settings service returns for this platform.
                bool isFirstUse = !Credentials.Equals(appCreds);
                OnAuthenticationServiceChanged?.Invoke(true, isFirstUse);
            }
            catch (Exception e)
            {
                Logger.Error("Error attempting to save credentials - " + e.Message);
                _dialogService.HideLoading();
                await _dialogService.DisplayAlertAsync(AppResources.LoginInvalid, AppResources.LoginFailed, AppResources.OkButtonLabel);
            }
            finally
            {
                _dialogService.HideLoading();
            }
        }

        /// <summary>
        /// Runs on the thread pool and returns true without clearing anything only when a stored
        /// account name exists, matches the new one ignoring case, and the settings report valid
        /// tokens; any other case clears all account data.
        /// </summary>
        private Task<bool> ResetDeviceIfQRAccountChanged(string accountName)
        {
            return Task.Run(async () =>
            {
                // Get stored account name and ensure they haven't changed.
                string original = _settings.GetString("AccountName", null);
                // For example a stored "North" and a new "north" match, but the data is still
                // cleared if the tokens are no longer valid.
                if (!string.IsNullOrEmpty(original) 
                    && original.Equals(accountName, StringComparison.OrdinalIgnoreCase)
                    && _settings.IsTokensValid())
                {
                    // They are the same, no reset necessary
                    return true;
                }

                //perform a clear if the qr account changes
                Credentials.AccountName = accountName;
                
                Logger.Info("Resetting the local store to " + accountName);
                // Pending work is cancelled first so it cannot write data for the old account
                // while the store is being cleared.
                _maintenanceService.CancelPendingActivities();
                bool success = true;
                // The continuation turns a faulted or cancelled clear into false instead of an
                // exception.
                await _maintenanceService.ClearAllAccountData()
                    .ContinueWith(t =>
                    {
                        if (t.Status != TaskStatus.RanToCompletion || t.Exception != null)
                        {
                            success = false;
                        }
                    });                
                
                return success;
            });
        }
        /// <summary>
        /// Returns true without clearing anything when no username is stored or when the stored and
        /// pending settings are equal; otherwise it clears the data and authenticates again.
        /// </summary>
        private Task<bool> ResetDeviceIfAccountChanged(AccountSettings original, AccountSettings pending, bool useV3 = true)
        {
            return Task.Run(async () =>
            {
                // Ensure the stored account hasn't changed.
                if (string.IsNullOrEmpty(original.Username))
                {
                    return true;
                }

                // Equality is decided by AccountSettings.Equals.
                if (original.Equals(pending))
                {
                    // They are the same, no reset necessary
                    return true;
                }
                LogUsernameOrAccountChanges(original, pending);

                _maintenanceService.CancelPendingActivities();
                bool success = true;
                await _maintenanceService.ClearAllAccountData()
                    .ContinueWith(t =>
                    {
                        if (t.Status != TaskStatus.RanToCompletion || t.Exception != null)
                        {
                            success = false;
                        }
                    });

                // Clearing out historic data would eliminate any connection with the 
                // previous account. Thus, create new access tokens.
                if (!await _dataService.CheckAuthentication(pending, useV3, true))
                {
                    // A failed re-authentication returns false even when the clear succeeded; if
                    // both succeed, the result is the clear's outcome.
                    Logger.Error("Re-auth failed after changing device ID");
                    return false;
                }
                return success;
            });
        }

        /// <summary>
        /// Builds one log line naming only the fields that differ.
        /// </summary>
        private void LogUsernameOrAccountChanges(AccountSettings current, AccountSettings pending)
        {
            // no need to log anything if they are equal, call this only from within if check to not equal
            if (current.Equals(pending))
                return;

            // For example, going from user "a" to "b" on the same account logs "Resetting local
            // store due to: Username('a' -> 'b')".
            string logMessage = "Resetting local store due to:";

            if(current.Username != pending.Username)
            {
                logMessage += $" Username('{current.Username}' -> '{pending.Username}')";
            }
            if(current.AccountName != pending.AccountName)
            {
                logMessage += $" Account('{current.AccountName}' -> '{pending.AccountName}')";
            }

            Logger.Info(logMessage);
        }

        /// <summary>
        /// Returns true, not false, when a refresh is already running, so a caller cannot tell that
        /// this call did nothing.
        /// </summary>
        public async Task<bool> ResetToken(string authToken, string refreshToken, bool displayGui = true)
        {
            if (isRefreshing)
            {
                Logger.Info("Unable to perform token reset. Another process is currently running.");
                return true;
            }
            // Checked before the flag is set, so rejecting empty tokens never leaves isRefreshing
            // stuck at true.
            if(string.IsNullOrEmpty(authToken) || string.IsNullOrEmpty(refreshToken))
            {
                Logger.Error($"Unable to reset the JWT tokens. Authentication or refresh token is null or empty.");
                return false;
            }
            isRefreshing = true;

            bool success = false;

            // ensure the the API is available prior to authenticating
            for (int i = 0; i < 3; i++)
            {
                // Passing null checks the default API rather than a QR account's URL; after each
                // failed check it waits 5 seconds, so three failures wait about 15 seconds in all.
                success = await _deviceInfoService.IsApiReachable(null);
                if (success)
                    break;
                Logger.Info("Api is not Reachable. Waiting 5 seconds and trying again...");
                try
                {
                    await Task.Delay(5000);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                }
            }
            if (!success)
            {
                // Cleared here because this return comes before the try whose finally normally
                // clears the flag.
                isRefreshing = false;
                Logger.Error("Unable to communicate with the API. Is WIFI enabled?");
                if (displayGui)
                {
                    _dialogService.HideLoading();
                    await _dialogService.DisplayAlertAsync(AppResources.NoConnectivityAlert, AppResources.LoginFailed, AppResources.OkButtonLabel);
                }
                return success;
            }
            try
            {
                Logger.Info("******* Attempting ResetUserToken().");
                // The flag is already set before the reachability checks, so a second call arriving
                // during the wait stops at the guard.
                isRefreshing = true;
                // Success raises OnAuthenticationServiceChanged with false as its second argument;
                // a failure or exception only leaves success false and logs the error.
                success = await _dataService.ResetToken(authToken, refreshToken, true);

                if (success)
                {
                    Logger.Info("Credential reset was successful!");
                    OnAuthenticationServiceChanged?.Invoke(true, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the next ResetToken call is not
                // blocked.
                isRefreshing = false;
            }
            Logger.Info($"ResetTokens returning result {success}");
            return success;
        }

        /// <summary>
        /// Returns true when a migration is already running and false for empty arguments, before
        /// the flag is set.
        /// </summary>
        public async Task<bool> MigrateAccount(string inviteCode, string qrAccountName, bool displayGui = true)
        {
            if(isMigrating)
            {
                Logger.Info($"Unable to perform migration. Another processing is currently running for qr account name: {qrAccountName}.");
                return true;
            }
            if (string.IsNullOrEmpty(inviteCode) || string.IsNullOrEmpty(qrAccountName))
            {
                Logger.Error($"Unable to migrate the account with a null or empty invit code or qr account name. QR Account Name: {qrAccountName}");
                return false;
            }
            bool result = false;
            try                
            {
                Logger.Info("******* Attempting MigrateAccount().");
                isMigrating = true;

                // The current account is read before the new login replaces it, so the old topic
                // can be unsubscribed.
                string accountName = _settings.GetString("AccountName", string.Empty);
                // Never empty: with a stored name of "north" this gives "/topics/north", and with
                // no stored name it is still "/topics/".
                string topic = "/topics/" + accountName;

                Logger.Info("Syncing previously collected data...");

                // The first sync uploads data collected under the current account before any
                // cleanup; if it fails, nothing else runs and the result stays false.
                if (await RunSyncProcess())
                {
                    Logger.Info("Syncing completed attempting authentication...");

                    // Runs before the new login so that notifications for the old account stop
                    // first.
                    PreviousAccountCleanup(topic, accountName);

                    // Run the qr authentication process
                    result = await RunAuthenticationService(inviteCode, qrAccountName, displayGui);

                    // The final sync result becomes the migration result, so a failed sync after a
                    // successful login still returns false.
                    if (result)
                    {
                        Logger.Info("Attempting final sync process after authentication process...");

                        // One final sync after the authenticate process 
                        result = await RunSyncProcess();
                    }                  

                    Logger.Info($"Migration Successful: {result}");
                }                
                else
                    Logger.Error("Unable to migrate account. Initial syc process failed.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                isMigrating = false;
            }
            return result;
        }

        /// <summary>
        /// For "north", the FCM registration drops "north" and the notification hub drops
        /// "/topics/north". Each half has its own try, so a failure while cancelling notifications
        /// does not skip the unsubscribe.
        /// </summary>
        private void PreviousAccountCleanup(string topic, string fcmTopic)
        {
            // Only possible for callers other than MigrateAccount, which always passes a topic
            // that starts with "/topics/".
            if (string.IsNullOrEmpty(topic))
                return;

            // clear previous notifications and subscriptions
            try
            {
                Logger.Info("Canceling previous notifications");
                _maintenanceService?.CancelNotifications();

            }
            catch(Exception ex)
            {
                Logger.Error(ex.Message);
            }
            try
            {
                Logger.Info("Unsubscribe from topic: " + topic);

                // Ensure that fcm topic unsubscribe from the previous topic
                if (!string.IsNullOrEmpty(fcmTopic))
                {
                    // Skipped when no account name was stored, though the notification hub
                    // unsubscribe below still runs.
                    _registrationService?.UnsubscribeToTopic(fcmTopic);
                }

                // unsubscribe from the notification hub
                _pnNotificationService?.Unsubscribe(topic);
            }
            catch(Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        #region Background Job
       
        /// <summary>
        /// Waits up to three 15-second passes for a running sync to end, then runs QR_Save with the
        /// sync lock held, so it does not run alongside a sync.
        /// </summary>
        private async Task<bool> RunAuthenticationService(string inviteCode, string qrAccountName, bool displayGui = true)
        {
            bool result = false;
            Logger.Info("------------------- AuthenticationService - RunAuthenticationService job started at " + TimeHelper.Now.ToString("t"));

            // The previously stored account name is passed to QR_Save as the name it saves, while
            // qrAccountName becomes the new stored "AccountName".
            var accountName = _settings.GetString("AccountName", string.Empty);

            // The flags are checked only after each 15-second wait, so a sync that ends early is
            // still noticed only at the next check.
            if (_syncService.IsSyncCustomerInfoRunning || _syncService.IsFullSyncRunning)
            {
                for (int qr = 0; qr < 3; qr++)
                {
                    Logger.Info("Detected sync is running. Waiting to complete.");
                    try
                    {
                        // The wait lasts 15 seconds on each pass, up to 45 seconds. It waits on
                        // the sync flags, not on a task.
                        await Task.Delay(SyncShortTimeOut);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message);
                    }
                    if(!(_syncService.IsSyncCustomerInfoRunning || _syncService.IsFullSyncRunning))
                    {
                        Logger.Info("Detected sync is complete. Break.");
                        break;
                    }
                }
            }

            try
            {
                // Checked again after the waits; if a sync is still running, the login is skipped
                // and the method returns false.
                if (!_syncService.IsSyncCustomerInfoRunning && !_syncService.IsFullSyncRunning)
                {
                    // RunSyncProcess keeps retrying while this lock is set, and the finally block
                    // always releases it.
                    _syncService.IsSyncLocked = true;

                    // clearAuthHeadersIfUnsuccessful is false here, so a failed invite keeps the
                    // existing auth headers and the device stays usable with the old account.
                    result = await QR_Save(accountName, inviteCode, qrAccountName, displayGui, false);

                    if (result)
                    {
                        // Uploads the token a second time after QR_Save's own upload; the result
                        // is ignored.
                        await _dataService.UploadNotificationToken();                       
                    }
                }
                else
                {
                    Logger.Error("Unable to perform migration. Sync is running.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                // Released even when QR_Save throws or the login was skipped.
                _syncService.IsSyncLocked = false;
            }

            Logger.Info("------------------- AuthenticationService - RunAuthenticationService job finished at " + TimeHelper.Now.ToString("t"));

            return result;
        }

        /// <summary>
        /// Returns the last sync result; if the first sync failed and a sync was running on every
        /// later pass, that earlier false is returned.
        /// </summary>
        private async Task<bool> RunSyncProcess()
        {
            // Starts true, so if a sync is already running on every pass, no sync is called and
            // the method returns true once the lock is free.
            bool result = true;

            try
            {
                Logger.Info("------------------- AuthenticationService - SyncActivity job started at " + TimeHelper.Now.ToString("t"));

                for (int sync = 0; sync < 3; sync++)
                {
                    // A default CancellationToken is never cancelled, so each sync runs until it
                    // finishes.
                    var cancelToken = new CancellationToken();
                    Logger.Info("Attempting sync....");
                    // Skips its own sync while another is running, leaving result unchanged for
                    // this pass.
                    if (!_syncService.IsSyncCustomerInfoRunning && !_syncService.IsFullSyncRunning)
                    {
                        // The second argument is false on every pass.
                        result = await _syncService.Sync(cancelToken, false);
                    }
                    Logger.Info($"Sync Result: {result}");
                    // A pass counts only if the sync succeeded and nothing holds the sync lock.
                    // Otherwise it waits 15 seconds, for at most 3 passes and about 45 seconds of
                    // waiting.
                    if (result && !_syncService.IsSyncLocked)
                    {
                        break;
                    }
                    else
                    {
                        try
                        {
                            await Task.Delay(SyncShortTimeOut);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex.Message);
                        }
                    }
                }

                Logger.Info($"------------------- AuthenticationService - SyncActivity job finished with result {result} at " + TimeHelper.Now.ToString("t"));
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            return result;
        }
        #endregion
    }
}
