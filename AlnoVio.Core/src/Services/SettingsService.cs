/*
 * Persists app settings in the CrossSettings plugin store under the names in SettingsKeys, through
 * typed getters, AddOrUpdate overloads and grouped properties. Every read passes a default, so a
 * missing key yields that default (mostly an empty string, false or DateTime.MinValue) rather than
 * failing. Token state is spread over five keys. GetUserToken, SetUserToken and ResetTokens hold
 * one static lock so they do not interleave with each other, while the single-key properties and
 * the expiry checks take no lock. Credentials, S3 credentials and account settings are each saved
 * and loaded as groups of keys, with per-platform key names taken from SettingsKeys.
 */
using System;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Services.Responses;
using Plugin.Settings;

namespace AlnoVio.Core.Services
{
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// The lock is static, so it is shared across every SettingsService instance. Only
        /// GetUserToken, SetUserToken and ResetTokens take it.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Only calendar dates are compared. A last sync at 23:50 yesterday checked at 00:05 today
        /// gives false, and a never-stored sync is DateTime.MinValue, which also gives false.
        /// </summary>
        public bool DidFullSyncToday => LastFullSync.Date == TimeHelper.Now.Date;

        public DateTime LastFullSync
        {
            get
            {
                return GetDateTime(SettingsKeys.LastSyncDateTime, DateTime.MinValue);
            }
        }

        public TimeSpan? FullSyncTime
        {
            get
            {
                // A missing key reads as an empty string, which fails to parse. So the result is
                // null both when nothing is stored and when the stored text is malformed.
                var result = TimeSpan.TryParse(GetString(SettingsKeys.SyncTime, string.Empty), out var syncTime);
                if (!result)
                {
                    return null;
                }
                return syncTime;
            }
        }

        /// <summary>
        /// Each typed read goes straight to the plugin store and returns the caller's default when
        /// the key is absent.
        /// </summary>
        public int GetInt(string key, int defaultValue)
        {
            return CrossSettings.Current.GetValueOrDefault(key, defaultValue);
        }

        public bool GetBool(string key, bool defaultValue)
        {
            return CrossSettings.Current.GetValueOrDefault(key, defaultValue);
        }

        public string GetString(string key, string defaultValue)
        {
            return CrossSettings.Current.GetValueOrDefault(key, defaultValue);
        }

        public decimal GetDecimal(string key, decimal defaultValue)
        {
            return CrossSettings.Current.GetValueOrDefault(key, defaultValue);
        }

        public DateTime GetDateTime(string key, DateTime defaultValue)
        {
            return CrossSettings.Current.GetValueOrDefault(key, defaultValue);
        }

        public string TimeServer
        {
            get
            {
                // ApiBaseUrlOverride points the time server at the same machine as the API.
                var apiOverride = GetString(SettingsKeys.ApiBaseUrlOverride, null);
                // Only the host part of the override is used, so scheme, port and path are
                // dropped. An override that is not an absolute URI makes new Uri throw here.
                return string.IsNullOrEmpty(apiOverride) ? GetString(SettingsKeys.TimeServerKey, SettingsKeys.DefaultTimeServer) : new Uri(apiOverride).Host;
            }
            set
            {
                // Null or empty becomes DefaultTimeServer, so this setter never stores an empty
                // host. It still writes while an override is set, even though the getter then
                // ignores the stored value.
                var valueToUse = string.IsNullOrEmpty(value) ? SettingsKeys.DefaultTimeServer : value;
                AddOrUpdate(SettingsKeys.TimeServerKey, valueToUse, SettingsKeys.DefaultTimeServer);
            }
        }

        public SensorAlertData CurrentSensorAlert
        {
            get
            {
                // A new object is built on each read, so changing the returned instance stores
                // nothing. Assign the property to persist a change.
                return new SensorAlertData
                {
                    SensorAlertId = GetString(SettingsKeys.SensorAlertId, string.Empty),
                    SensorAlertTitle = GetString(SettingsKeys.SensorAlertTitle, string.Empty),
                    SensorAlertBody = GetString(SettingsKeys.SensorAlertBody, string.Empty)
                };
            }
            set
            {
                AddOrUpdate(SettingsKeys.SensorAlertId, value?.SensorAlertId, string.Empty);
                AddOrUpdate(SettingsKeys.SensorAlertTitle, value?.SensorAlertTitle, string.Empty);
                AddOrUpdate(SettingsKeys.SensorAlertBody, value?.SensorAlertBody, string.Empty);
            }
        }

        public bool AllowDashboardLoadingTimer
        {
            get
            {
                return GetBool(SettingsKeys.DashboardLoadingTimer, false);
            }
            set
            {
                AddOrUpdate(SettingsKeys.DashboardLoadingTimer, value);
            }
        }

        public bool PerformCredentialTokenRefreshAction
        {
            get
            {
                return GetBool(SettingsKeys.PerformCredentialTokenRefreshAction, false);
            }
            set
            {
                AddOrUpdate(SettingsKeys.PerformCredentialTokenRefreshAction, value);
            }
        }
        /// <summary>
        /// Reads work like CurrentSensorAlert, but the setter reads value's members directly, so
        /// the assigned value must not be null.
        /// </summary>
        public TokenRefreshData CredentialTokenRefresh
        {
            get
            {
                return new TokenRefreshData
                {
                    AuthToken = GetString(SettingsKeys.CredentialAuthTokenRefresh, string.Empty),
                    RefreshToken = GetString(SettingsKeys.CredentialRefreshTokenRefresh, string.Empty),
                    AccountName = GetString(SettingsKeys.AccountNameRefresh, string.Empty),
                };
            }
            set
            {
                AddOrUpdate(SettingsKeys.CredentialAuthTokenRefresh, value.AuthToken, string.Empty);
                AddOrUpdate(SettingsKeys.CredentialRefreshTokenRefresh, value.RefreshToken, string.Empty);
                AddOrUpdate(SettingsKeys.AccountNameRefresh, value.AccountName, string.Empty);
            }
        }

        /// <summary>
        /// All five keys are read under the lock, so a concurrent SetUserToken or ResetTokens
        /// cannot mix old and new values into one result. Missing tokens come back empty and
        /// missing expirations as DateTime.MinValue.
        /// </summary>
        public UserToken GetUserToken()
        {
            lock (_lock)
            {
                return new UserToken
                {
                    AuthToken = AuthToken,
                    RefreshToken = RefreshToken,
                    MidPointExpiration = MidPointExpiration,
                    RefreshTokenExpiration = RefreshTokenExpiration,
                    AuthTokenExpiration = AuthTokenExpiration
                };
            }
        }

        /// <summary>
        /// A null argument returns without writing anything. Every write below happens under the
        /// lock, so GetUserToken sees either the old set or the new one.
        /// </summary>
        public void SetUserToken(UserToken ut)
        {
            lock (_lock)
            {
                if (ut == null)
                {
                    return;
                }

                // Blank or whitespace tokens are stored as empty, so "  " becomes "".
                // IsTokensValid then reports the tokens as missing.
                if (string.IsNullOrWhiteSpace(ut.AuthToken))
                {
                    AddOrUpdate(SettingsKeys.AuthToken, string.Empty, string.Empty);
                }
                else
                {
                    AuthToken = ut.AuthToken;
                }

                if (string.IsNullOrWhiteSpace(ut.RefreshToken))
                {
                    AddOrUpdate(SettingsKeys.RefreshToken, string.Empty, string.Empty);
                }
                else
                {
                    RefreshToken = ut.RefreshToken;
                }

                if (ut.RefreshTokenExpiration != null)
                {
                    RefreshTokenExpiration = ut.RefreshTokenExpiration;
                }

                if (ut.MidPointExpiration != null)
                {
                    MidPointExpiration = ut.MidPointExpiration;
                }

                if (ut.AuthTokenExpiration != null)
                {
                    AuthTokenExpiration = ut.AuthTokenExpiration;
                }
            }
        }

        /// <summary>
        /// These are private wrappers. Outside code reaches the token keys through GetUserToken,
        /// SetUserToken and ResetTokens.
        /// </summary>
        private string AuthToken
        {
            get
            {
                return GetString(SettingsKeys.AuthToken, string.Empty);
            }
            set
            {
                AddOrUpdate(SettingsKeys.AuthToken, value, string.Empty);
            }
        }

        private string RefreshToken
        {
            get
            {
                return GetString(SettingsKeys.RefreshToken, string.Empty);
            }
            set
            {
                AddOrUpdate(SettingsKeys.RefreshToken, value, string.Empty);
            }
        }

        /// <summary>
        /// Only presence is checked, not expiry. Both tokens must be non-blank for this to return
        /// true.
        /// </summary>
        public bool IsTokensValid()
        {
            return !string.IsNullOrWhiteSpace(GetString(SettingsKeys.AuthToken, string.Empty))
                && !string.IsNullOrWhiteSpace(GetString(SettingsKeys.RefreshToken, string.Empty));
        }

        /// <summary>
        /// DateTime.Compare looks at ticks only, ignoring Kind, so the stored expirations are
        /// treated as UTC times. A never-set or reset expiration is DateTime.MinValue, which makes
        /// this true.
        /// </summary>
        public bool IsTokenExpired()
        {
            var currentTime = DateTime.Now.ToUniversalTime();
            var authExpired = DateTime.Compare(currentTime, AuthTokenExpiration) >= 0;
            var refreshExpired = DateTime.Compare(currentTime, RefreshTokenExpiration) >= 0;

            return authExpired || refreshExpired;
        }

        /// <summary>
        /// This is IsTokenExpired with MidPointExpiration added, so it turns true earlier. With
        /// auth expiry at 12:00 and midpoint at 11:00, it returns true from 11:00 on.
        /// </summary>
        public bool isMidPointExpired()
        {
            var currentTime = DateTime.Now.ToUniversalTime();
            var authExpired = DateTime.Compare(currentTime, AuthTokenExpiration) >= 0;
            var midPointExpired = DateTime.Compare(currentTime, MidPointExpiration) >= 0;
            var refreshExpired = DateTime.Compare(currentTime, RefreshTokenExpiration) >= 0;

            return authExpired || midPointExpired || refreshExpired;
        }

        private DateTime RefreshTokenExpiration
        {
            get
            {
                return GetDateTime(SettingsKeys.RefreshExpiration, DateTime.MinValue);
            }
            set
            {
                AddOrUpdate(SettingsKeys.RefreshExpiration, value, DateTime.MinValue);
            }
        }

        private DateTime MidPointExpiration
        {
            get
            {
                return GetDateTime(SettingsKeys.MidPointExpiration, DateTime.MinValue);
            }
            set
            {
                AddOrUpdate(SettingsKeys.MidPointExpiration, value, DateTime.MinValue);
            }
        }

        private DateTime AuthTokenExpiration
        {
            get
            {
                return GetDateTime(SettingsKeys.AuthExpiration, DateTime.MinValue);
            }
            set
            {
                AddOrUpdate(SettingsKeys.AuthExpiration, value, DateTime.MinValue);
            }
        }

        /// <summary>
        /// Every expiration returns to DateTime.MinValue and both tokens plus AccountNameRefresh
        /// are cleared. Afterwards IsTokensValid is false and IsTokenExpired is true.
        /// CredentialAuthTokenRefresh and CredentialRefreshTokenRefresh are left as they are.
        /// </summary>
        public void ResetTokens()
        {
            lock (_lock)
            {
                AddOrUpdate(SettingsKeys.AuthExpiration, DateTime.MinValue, DateTime.MinValue);
                AddOrUpdate(SettingsKeys.RefreshExpiration, DateTime.MinValue, DateTime.MinValue);
                AddOrUpdate(SettingsKeys.MidPointExpiration, DateTime.MinValue, DateTime.MinValue);
                AddOrUpdate(SettingsKeys.AuthToken, string.Empty, string.Empty);
                AddOrUpdate(SettingsKeys.RefreshToken, string.Empty, string.Empty);
                AddOrUpdate(SettingsKeys.AccountNameRefresh, string.Empty, string.Empty);
            }
        }

        public string NotificationToken
        {
            get { return GetString(SettingsKeys.NotificationToken, string.Empty); }
            set { AddOrUpdate(SettingsKeys.NotificationToken, value, string.Empty); }
        }

        public bool PerformCredentialSwapAction
        {
            get { return GetBool(SettingsKeys.CredentialSwapQueued, false); }
            set { AddOrUpdate(SettingsKeys.CredentialSwapQueued, value); }
        }

        public bool IsCredentialRefreshing
        {
            get { return GetBool(SettingsKeys.IsCredentialRefreshing, false); }
            set { AddOrUpdate(SettingsKeys.IsCredentialRefreshing, value); }
        }

        /// <summary>
        /// This reads null when never set, unlike most string properties here, which default to
        /// empty.
        /// </summary>
        public string CredentialSwapInviteCode
        {
            get { return GetString(SettingsKeys.CredentialSwapInviteCode, null); }
            set { AddOrUpdate(SettingsKeys.CredentialSwapInviteCode, value, null); }
        }

        public string CredentialSwapAccount
        {
            get { return GetString(SettingsKeys.CredentialSwapAccount, null); }
            set { AddOrUpdate(SettingsKeys.CredentialSwapAccount, value, null); }
        }

        public SettingsService()
        {

        }

        /// <summary>
        /// The nullable overloads resolve null to the given default before storing, so the store
        /// never receives a null bool, int or DateTime.
        /// </summary>
        public void AddOrUpdate(string key, bool? boolValue, bool defaultValue = false)
        {
            var valueToUse = boolValue.HasValue ? boolValue.Value : defaultValue;
            AddOrUpdate(key, valueToUse);
        }

        public void AddOrUpdate(string key, bool boolValue)
        {
            CrossSettings.Current.AddOrUpdateValue(key, boolValue);
        }

        public void AddOrUpdate(string key, string stringValue, string defaultValue = null)
        {
            CrossSettings.Current.AddOrUpdateValue(key, stringValue);
        }

        public void AddOrUpdate(string key, int? intValue, int defaultValue)
        {
            var valueToUse = intValue.HasValue ? intValue.Value : defaultValue;
            AddOrUpdate(key, valueToUse);
        }

        public void AddOrUpdate(string key, int intValue)
        {
            CrossSettings.Current.AddOrUpdateValue(key, intValue);
        }

        public void AddOrUpdate(string key, DateTime? dateTimeValue, DateTime defaultValue)
        {
            var valueToUse = dateTimeValue.HasValue ? dateTimeValue.Value : defaultValue;
            AddOrUpdate(key, valueToUse);
        }

        public void AddOrUpdate(string key, DateTime newValue)
        {
            CrossSettings.Current.AddOrUpdateValue(key, newValue);
        }

        /// <summary>
        /// Removing a key makes later reads return the caller's default. This differs from writing
        /// an empty string, which is then read back as empty.
        /// </summary>
        public void Remove(string key)
        {
            CrossSettings.Current.Remove(key);
        }

        public bool ContainsKey(string key)
        {
            return CrossSettings.Current.Contains(key);
        }

        /// <summary>
        /// A username is stored only when both username and password are non-empty. Otherwise only
        /// UserExists is set to false, and any earlier stored username and password stay. With
        /// savePassword false, the password key is deleted, so GetCredentials later returns an
        /// empty password.
        /// </summary>
        public void SaveCredentials(AppCredentials credentials, string platform, bool savePassword = true)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException("credentials");
            }

            if (!string.IsNullOrEmpty(credentials.Username) && !string.IsNullOrEmpty(credentials.Password))
            {
                AddOrUpdate(SettingsKeys.Username(platform), stringValue: credentials.Username, defaultValue: string.Empty);
                if (savePassword)
                {
                    AddOrUpdate(SettingsKeys.Password(platform), stringValue: credentials.Password, defaultValue: string.Empty);
                }
                else
                {
                    if (ContainsKey(SettingsKeys.Password(platform)))
                    {
                        Remove(SettingsKeys.Password(platform));
                    }
                }

                AddOrUpdate(SettingsKeys.UserExists(platform), true, false);
            }
            else
            {
                AddOrUpdate(SettingsKeys.UserExists(platform), false, false);
            }
        }

        /// <summary>
        /// Returns null unless UserExists is true for the platform. After saving credentials with
        /// an empty password, this returns null even if an older username is still stored.
        /// </summary>
        public AppCredentials GetCredentials(string platform)
        {
            var userExisted = GetBool(SettingsKeys.UserExists(platform), false);
            if (!userExisted)
            {
                return null;
            }

            var username = GetString(SettingsKeys.Username(platform), string.Empty);
            var password = GetString(SettingsKeys.Password(platform), string.Empty);

            return new AppCredentials(username, password);
        }

        /// <summary>
        /// A null argument blanks all five keys instead of removing them. GetS3Credentials reads
        /// back empty strings either way.
        /// </summary>
        public void SaveS3Credentials(S3Credentials credentials)
        {
            if (credentials == null)
            {
                AddOrUpdate(SettingsKeys.S3AccessKeyId, string.Empty, string.Empty);
                AddOrUpdate(SettingsKeys.S3SecretAccessKey, string.Empty, string.Empty);
                AddOrUpdate(SettingsKeys.S3Region, string.Empty, string.Empty);
                AddOrUpdate(SettingsKeys.S3Bucket, string.Empty, string.Empty);
                AddOrUpdate(SettingsKeys.S3ResponsesPath, string.Empty, string.Empty);

                return;
            }

            AddOrUpdate(SettingsKeys.S3AccessKeyId, credentials.AccessKeyId, string.Empty);
            AddOrUpdate(SettingsKeys.S3SecretAccessKey, credentials.SecretAccessKey, string.Empty);
            AddOrUpdate(SettingsKeys.S3Region, credentials.Region, string.Empty);
            AddOrUpdate(SettingsKeys.S3Bucket, credentials.BucketName, string.Empty);
            AddOrUpdate(SettingsKeys.S3ResponsesPath, credentials.ResponsesPath, string.Empty);
        }

        /// <summary>
        /// This never returns null; any missing key becomes an empty string in the result.
        /// </summary>
        public S3Credentials GetS3Credentials()
        {
            var accessKeyId = GetString(SettingsKeys.S3AccessKeyId, string.Empty);
            var secretAccessKey = GetString(SettingsKeys.S3SecretAccessKey, string.Empty);
            var region = GetString(SettingsKeys.S3Region, string.Empty);
            var bucket = GetString(SettingsKeys.S3Bucket, string.Empty);
            var responsesPath = GetString(SettingsKeys.S3ResponsesPath, string.Empty);

            return new S3Credentials(accessKeyId, secretAccessKey, region, bucket, responsesPath);
        }

        public void RemoveS3Credentials()
        {
            Remove(SettingsKeys.S3AccessKeyId);
            Remove(SettingsKeys.S3SecretAccessKey);
            Remove(SettingsKeys.S3Region);
            Remove(SettingsKeys.S3Bucket);
            Remove(SettingsKeys.S3ResponsesPath);
        }

        /// <summary>
        /// Without stored credentials it returns a default AccountSettings and does not read
        /// AccountName, even when one is stored.
        /// </summary>
        public AccountSettings GetAccountSettings(string platform)
        {
            var credentials = GetCredentials(platform);
            if (credentials == null)
            {
                return new AccountSettings();
            }

            var accountName = GetString(SettingsKeys.AccountName, string.Empty);
            return new AccountSettings(accountName, credentials.Username, credentials.Password);
        }

        /// <summary>
        /// settings must not be null because its members are read directly. AccountName is written
        /// even when the credentials are empty and UserExists is set to false.
        /// </summary>
        public void SaveAccountSettings(AccountSettings settings, string platform, bool savePassword = true)
        {
            var credentials = new AppCredentials(settings.Username, settings.Password);
            SaveCredentials(credentials, platform, savePassword);

            AddOrUpdate(SettingsKeys.AccountName, stringValue: settings.AccountName, defaultValue: string.Empty);
        }
    }
}
