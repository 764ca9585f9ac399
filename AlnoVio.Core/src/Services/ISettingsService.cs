using System;
using AlnoVio.Core.Services.Responses;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Key-value app settings plus stored tokens and credentials.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        ///     Determines if full sync was ran after 3am today
        /// </summary>
        bool DidFullSyncToday { get; }

        DateTime LastFullSync { get; }

        /// <summary>
        ///     The time of day that FullSyncs will run
        /// </summary>
        TimeSpan? FullSyncTime { get; }

        /// <summary>
        /// Returns defaultValue when the key is missing.
        /// </summary>
        int GetInt(string key, int defaultValue = 0);

        bool GetBool(string key, bool defaultValue = false);

        string GetString(string key, string defaultValue = null);

        decimal GetDecimal(string key, decimal defaultValue);

        DateTime GetDateTime(string key, DateTime defaultValue);

        void AddOrUpdate(string key, int intValue);

        void AddOrUpdate(string key, bool boolValue);

        void AddOrUpdate(string key, DateTime dateTimeValue);

        /// <summary>
        /// The nullable overloads take an explicit defaultValue, used when the passed value is
        /// null.
        /// </summary>
        void AddOrUpdate(string key, int? intValue, int defaultValue);

        void AddOrUpdate(string key, bool? boolValue, bool defaultValue = false);

        void AddOrUpdate(string key, string stringValue, string defaultValue = null);

        void AddOrUpdate(string key, DateTime? dateTimeValue, DateTime defaultValue);

        string TimeServer { get; set; }

        bool AllowDashboardLoadingTimer { get; set; }

        /// <summary>
        /// These properties drive the token refresh flow. See IApiDataService.RefreshTokens.
        /// </summary>
        TokenRefreshData CredentialTokenRefresh { get; set; }

        bool PerformCredentialTokenRefreshAction { get; set; }

        UserToken GetUserToken();
        void SetUserToken(UserToken acquireToken);
        bool IsTokenExpired();
        /// <summary>
        /// A token past its midpoint can be refreshed early, before IsTokenExpired is true.
        /// </summary>
        bool isMidPointExpired();
        bool IsTokensValid();

        string NotificationToken { get; set; }
        /// <summary>
        /// Clears the stored tokens; IsTokensValid can no longer succeed until new ones are set.
        /// </summary>
        void ResetTokens();

        void Remove(string key);
        bool ContainsKey(string key);

        /// <summary>
        /// With savePassword false the password is not stored.
        /// </summary>
        void SaveCredentials(AppCredentials credentials, string platform, bool savePassword = true);

        AppCredentials GetCredentials(string platform);

        AccountSettings GetAccountSettings(string platform);

        void SaveAccountSettings(AccountSettings settings, string platform, bool savePassword = true);

        S3Credentials GetS3Credentials();

        void SaveS3Credentials(S3Credentials credentials);

        void RemoveS3Credentials();

        // Possible causes today: market name change, accidental credential inviteCode reset on barcode scan
        bool PerformCredentialSwapAction { get; set; }

        // If there is an inviteCode loop cleanup job that hasn't completed before app backgrounds, this is needed to determine.
        bool IsCredentialRefreshing { get; set; }

        /// <summary>
        /// The invite code and account used during a credential swap.
        /// </summary>
        string CredentialSwapInviteCode { get; set; }
        string CredentialSwapAccount { get; set; }
    }
}
