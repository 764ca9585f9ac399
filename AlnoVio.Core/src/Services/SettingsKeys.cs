/*
 * Holds the key names the settings service uses to store and read persisted values, plus some
 * fixed values used elsewhere: notification channel ids and names, HTTP header names, font sizes,
 * icon glyph codes, hosts and sentinel values. Almost every member is a compile-time constant, so
 * its text is copied into each caller when compiled. Changing a key's text leaves anything already
 * saved under the old text unread on a device. AccountSpecificKeys groups the keys tied to one
 * account. UserExists, Username and Password build per-platform key names from a platform string
 * and throw for any platform they do not recognize.
 */
using System;
using System.Collections.Generic;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// NEVER USE ANY OF THE KEYS IN HERE OUTSIDE OF THE SETTINGS SERVICE
    /// </summary>
    public static class SettingsKeys
    {
        #region Authentication stuff
        /// <summary>
        /// The authentication token used for api authentication of the user's account on the mobile device.
        /// </summary>
        public const string AuthToken = "AuthToken";

        /// <summary>
        /// The refresh token used to request a new authentication token after a period of time.
        /// </summary>
        public const string RefreshToken = "RefreshToken";

        /// <summary>
        /// The time the authentication token expires.  This is when we would need a new token if we tried to api authenticate.
        /// </summary>
        public const string AuthExpiration = "AuthExpiration";

        /// <summary>
        /// The time that the server will expire our refresh token.  We can no longer refresh our authentication token after this time.
        /// </summary>
        public const string RefreshExpiration = "RefreshExpiration";

        /// <summary>
        /// A mid-point in the authentication token's lifetime where we will go ahead and request a new token.
        /// </summary>
        public const string MidPointExpiration = "MidPointExpiration";

        /// <summary>
        /// The Invite code for system lookup during login
        /// </summary>
        public const string InviteCode = "InviteCode";

        public const string OneTimeEntryRefresh = "OneTimeEntryRefresh";

        /// <summary>
        /// The settings service uses this key for the account name in CredentialTokenRefresh, read
        /// as empty when unset. ResetTokens clears it to an empty string together with the tokens.
        /// </summary>
        public const string AccountNameRefresh = "AccountNameRefresh";

        /// <summary>
        /// Dashboard datetime timer used for refreshing datetime stamp
        /// </summary>
        public const string DashboardLoadingTimer = "DashboardLoadingTimer";
        #endregion

        #region LocalProps
        /// <summary>
        /// Account name of the user.  Used to construct the target API url.
        /// </summary>
        public const string AccountName = "AccountName";

        /// <summary>
        /// When set (e.g. "http://127.0.0.1:5000/"), the server the app talks to instead of the account's host and the fixed upload, backup, registration, assessment and time hosts.
        /// </summary>
        public const string ApiBaseUrlOverride = "ApiBaseUrlOverride";

        /// <summary>
        /// The name of this group which is shared across users in a system
        /// </summary>
        public const string GroupId = "GroupId";

        /// <summary>
        /// indicates if we are connected to the probe or not.
        /// </summary>
        public const string LastProbeConnected = "LastProbeConnected";

        /// <summary>
        /// Indicates that we have stored probes for future guest entries that are not from datadump.  We don't care about the value here, if the value exists, it's true
        /// </summary>
        public const string KnownProbesUpdated = "KnownProbesUpdated";

        public const string LocationId = "LocationId";

        /// <summary>
        /// These names are only defined here; this class shows nothing about how the values stored
        /// under them are read.
        /// </summary>
        public const string ListsApiKey = "ListsApiKey";
        public const string AssessmentsApiKey = "AssessmentsApiKey";
        public const string LocationApiKey = "LocationApiKey";
        public const string TimedLogsApiKey = "TimedLogsApiKey";
        /// <summary>
        /// Of these six hash keys, CustomerInfoHash, ChecklistDefinitionsHash,
        /// ChecklistImagePackHash and TimedLogDefinitionsHash are listed in AccountSpecificKeys.
        /// AssessmentsHash and AssessmentImagePackHash are not.
        /// </summary>
        public const string CustomerInfoHash = "CustomerInfoHash";
        public const string ChecklistDefinitionsHash = "ChecklistDefinitionsHash";
        public const string AssessmentsHash = "AssessmentsHash";
        public const string ChecklistImagePackHash = "ChecklistImagePackHash";
        public const string AssessmentImagePackHash = "AssessmentImagePackHash";
        public const string TimedLogDefinitionsHash = "TimedLogDefinitionsHash";
        /// <summary>
        /// From here the values are notification channel ids and display names, not storage key
        /// names. Most come in Id and Name pairs (plain, default, loud and ringtone), but
        /// NotificationAlertDefaultChannelId has no matching name.
        /// </summary>
        public const string NotificationChannelId = "application_notification";
        public const string NotificationChannelName = "RensaZa";
        public const string NotificationDefaultChannelId = "application_default_notification";
        public const string NotificationDefaultChannelName = "RensaZaDefault";
        public const string DefaultAlarmUri = "DefaultAlarmUri";
        public const string LoudAlarmUri = "LoudAlarmUri";
        public const string DefaultSystemAlarmUri = "DefaultSystemAlarmUri";
        public const string RingtoneRainUri = "RingtoneRainUri";
        public const string SensorDefaultUri = "SensorDefaultUri";
        public const string NotificationLoudChannelId = "application_notification_loud";
        public const string NotificationLoudChannelName = "RensaZaLoud";
        public const string NotificationRingtoneRainId = "application_peaceful_banjo";
        public const string NotificationRingtoneRainName = "RensaZaPeacefulBanjo";
        public const string NotificationAlertDefaultChannelId = "application_sensor_default";
        public const string NotificationChannelDescription = "Rensaza Notifications";
        /// <summary>
        /// This is an integer value, not a key, and it is the only int constant in this block.
        /// </summary>
        public const int DefaultNotificationId = 100;
        public const string NotificationToken = "NotificationToken";
        public const string ApplicationVersion = "ApplicationVersion";
        public const string AndroidVersion = "AndroidVersion";
        public const string NotificationChannelSuffix = "NotificationChannelSuffix";
        /// <summary>
        /// These are topic name values rather than key names, and NotificationChannelSuffix just
        /// above is a key name again. The two kinds sit side by side, so check a constant's text
        /// before treating it as a storage key.
        /// </summary>
        public const string NotificationAlertTopic = "alerts";
        public const string NotificationSystemTopic = "system";
        public const string NotificationMessagingTopic = "messaging";

        /// <summary>
        /// HTTP header names and a MIME type, used as values rather than settings keys.
        /// Authorization and Content-Type are the standard header names.
        /// </summary>
        public const string AuthorizationHeader = "Authorization";

        public const string TabletLocale = "X-Tablet-Locale";
        public const string ContentType = "Content-Type";
        public const string X_CSRF_Token = "X-CSRF-Token";
        public const string PDFMimeType = "application/pdf";
        /// <summary>
        /// These are point sizes that rise in steps of 2, from Micro at 8 to Extra at 18, so each
        /// named size is 2 above the one before it.
        /// </summary>
        public static class FontScalar
        {
            public const double Micro = 8;
            public const double Small = 10;
            public const double Medium = 12;
            public const double Regular = 14;
            public const double Large = 16;
            public const double Extra = 18;
        }
        /// <summary>
        /// The glyph codes are written as XML hexadecimal character references. XAML or other XML
        /// parsing turns each one into a single character, but assigning the constant directly in
        /// C# code keeps the literal entity text.
        /// </summary>
        public static class IconFont
        {
            public const string RemoveCircle = "&#xE15C;";
            public const string Save = "&#xE161;";
            public const string Create = "&#xE150;";
            public const string BorderColor = "&#xE22B;";
            public const string CameraAlt = "&#xE3B0;";
            public const string Edit = "&#xE3C9;";
            public const string CheckCircle = "&#xE86C;";
            public const string Cancel = "&#xE5C9;";
            public const string Close = "&#xE5CD;";
            public const string Check = "&#xE5CA;";
            public const string ThumbUp = "&#xE8DC;";
            public const string ThumbDown = "&#xE8DB;";
        }
        public const string PrimaryDBNeedsUpload = "PrimaryDBNeedsUpload";
        public const string LogDBNeedsUpload = "LogDBNeedsUpload";
        public const string BatteryStatus = "BatteryStatus";
        public const string HasTimedLogs = "HasTimedLogs";
        public const string DataLocale = "DataLocale";
        public const string FullSystemLocale = "FullSystemLocale";
        /// <summary>
        /// The settings service reads CredentialSwapQueued as the PerformCredentialSwapAction flag,
        /// false when unset. It stores the swap invite code and account as strings whose missing
        /// value reads as null, not empty.
        /// </summary>
        public const string CredentialSwapQueued = "CredentialSwapQueued";
        public const string CredentialSwapInviteCode = "CredentialSwapInviteCode";
        public const string CredentialSwapAccount = "CredentialSwapAccount";

        /// <summary>
        /// The settings service stores both of these as booleans that read false when never set.
        /// They are not touched by ResetTokens.
        /// </summary>
        public const string IsCredentialRefreshing = "IsCredentialRefreshing";
        public const string PerformCredentialTokenRefreshAction = "PerformCredentialTokenRefreshAction";

        /// <summary>
        /// Together with AccountNameRefresh these make up CredentialTokenRefresh in the settings
        /// service, each read as empty when unset. ResetTokens clears only AccountNameRefresh of
        /// the three, so these two token keys survive a reset.
        /// </summary>
        public const string CredentialAuthTokenRefresh = "CredentialAuthTokenRefresh";

        public const string CredentialRefreshTokenRefresh = "CredentialRefreshTokenRefresh";

        public const string CustomerName = "CustomerName";
        public const string AssessmentDesignations = "AssessmentDesignations";
        public const string AssessmentServer = "AssessmentServer";
        public const string IsAssessmentUser = "IsAssessmentUser";
        public const string IsTaskUser = "IsTaskUser";
        public const string IsMessageUser = "IsMessageUser";
        /// <summary>
        /// A new list is built on every read, so each caller gets its own 15-entry instance. It
        /// refers to constants declared further down, such as LogLevel, which C# allows for const
        /// fields. The credential, token, S3 and sync-time keys are not in it.
        /// </summary>
        public static IEnumerable<string> AccountSpecificKeys
        {
            get
            {
                return new List<string>
                {
                    AccountName,
                    CustomerInfoHash,
                    ChecklistDefinitionsHash,
                    ChecklistImagePackHash,
                    DataLocale,
                    TimedLogDefinitionsHash,
                    HasTimedLogs,
                    CustomerName,
                    LogLevel,
                    CorrectiveActionRetryLimit,
                    ListBehaviorConfirmWhenIncomplete,
                    ListBehaviorAllowSkip,
                    ListBehaviorHideCompleted,
                    ListBehaviorHideExpired,
                    ListViewNoShowInSpec
                };
            }
        }

        /// <summary>
        /// The settings service parses SyncTime with TimeSpan.TryParse, so stored text like "06:30"
        /// becomes 6 hours 30 minutes. Missing or unparsable text gives a null FullSyncTime.
        /// </summary>
        public const string LogLevel = "LogLevel";
        public const string SyncTime = "SyncTime";
        public const string CorrectiveActionRetryLimit = "CorrectiveActionRetryLimit";
        public const string CorrectiveActionAllowTextEntry = "CorrectiveActionAllowTextEntry";
        public const string ListBehaviorConfirmWhenIncomplete = "ListBehaviorConfirmWhenIncomplete";
        public const string ListBehaviorAllowSkip = "ListBehaviorAllowSkip";
        public const string ListBehaviorHideCompleted = "ListBehaviorHideCompleted";
        public const string ListBehaviorHideExpired = "ListBehaviorHideExpired";
        public const string ListViewNoShowInSpec = "ListViewNoShowInSpec";
        public const string ProbeColors = "ProbeColors";
        public const string ProbeColorsAllowed = "ProbeColorsAllowed";
        public const string UseProbeColors = "UseProbeColors";

        public const string AreCustomAlarmsAllowed = "AreCustomAlarmsAllowed";

        public const string ChecklistsAreStale = "ChecklistsAreStale";

        public const string ChecklistUpkeepInProgress = "ChecklistUpkeepInProgress";
        public const string ChecklistOpenRequestInProgress = "ChecklsitOpenRequestInProgress";
        public const string ChecklistCreationInProgress = "ChecklistCreationInProgress";

        public const string SavePhotosToDevice = "SavePhotosToDevice";
        public const string DisableAutoSync = "DisableAutoSync";
        public const string UseDefaultAlarms = "UseDefaultAlarms";
        public const string DelayedChecklistId = "DelayedChecklistId";
        /// <summary>
        /// The stored key text is AllChecklistsDisplayed, not the constant's name. Anything reading
        /// the store by raw text must use the text.
        /// </summary>
        public const string AllChecklistsFilter = "AllChecklistsDisplayed";

        public const string ShowDevTools = "ShowDevTools";
        public const string SilenceAlarms = "SilenceAlarms";

        public const string UseLoudAlarms = "UseLoudAlarms";
        /// <summary>
        /// The settings service reads LastSyncDateTime as LastFullSync, defaulting to
        /// DateTime.MinValue. DidFullSyncToday compares only its date part with TimeHelper.Now.
        /// </summary>
        public const string LastSyncDateTime = "LastSyncDateTime";
        public const string LastAssessmentSyncDateTime = "LastAssessmentSyncDateTime";
        public const string LastWifiAlertDateTime = "LastWifiAlertDateTime";
        public const string LastGoogleApiAlertDateTime = "LastGoogleApiAlertDateTime";
        public const string SyncNeeded = "SyncNeeded";
        public const string AssessmentSyncNeeded = "AssessmentSyncNeeded";
        public const string ProbeSelectionActive = "ProbeSelectionActive";
        /// <summary>
        /// These five S3 keys are written, read and removed together by SaveS3Credentials,
        /// GetS3Credentials and RemoveS3Credentials. Saving null writes empty strings to all five
        /// rather than deleting them.
        /// </summary>
        public const string S3AccessKeyId = "S3AccessKeyId";
        public const string S3SecretAccessKey = "S3SecretAccessKey";
        public const string S3Region = "S3Region";
        public const string S3Bucket = "S3Bucket";
        public const string S3ResponsesPath = "S3ResponsesPath";
        public const string FileNameMetaTag = "filename";
        public const string S3UrlSuffix = ".s3.amazonaws.com";
        public const string S3BaseChecksum = "cm-app2-staging";
        public const string RensaZaUrl = "vendor.example";
        public const string RensaZaCNUrl = "app.vendor-cn.example";
        public const string RensaZaDefault = "tabletapi.vendor.example";
        /// <summary>
        /// TimeServerKey holds the time server host. The settings service returns DefaultTimeServer
        /// when nothing is stored and stores DefaultTimeServer when handed null or empty. While
        /// ApiBaseUrlOverride is set, the stored value is ignored on read.
        /// </summary>
        public const string TimeServerKey = "TimeServerKey";
        public const string DefaultTimeServer = "pool.ntp.org";
        /// <summary>
        /// These two values are kept through Xamarin.Essentials Preferences under the
        /// TimeServiceAlias shared name, not through the settings service. A read of -1 means
        /// nothing was stored yet, and 0 is written when the stored times are invalidated.
        /// </summary>
        public const string TimeSinceBootStorageKey = "TimeSinceBoot";
        public const string TimeSinceEpochStorageKey = "TimeSinceEpoch";
        public const string TimeServiceAlias = "TimeAlias";
        public const string CancelImageName = "iosCancel";
        public const string V3ImageDownloadError = "V3ImageDownloadError";
        public const string FileApiUrl = "https://defiant.vendor.example";
        public const string LogsFileApiUrl = "https://logs.vendor.example/api/mobile_logs";

        public const string LogsTestUrl = "https://logs-stg.vendor.example/api/mobile_logs";

        // Sensor Alerts
        public const string DishTempName = "TMW012BT";
        /// <summary>
        /// The settings service reads these three together as CurrentSensorAlert, each defaulting
        /// to an empty string. Assigning a null alert passes null as each of the three values.
        /// </summary>
        public const string SensorAlertTitle = "SensorAlertTitle";
        public const string SensorAlertBody = "SensorAlertBody";
        public const string SensorAlertId = "SensorAlertId";
        /// <summary>
        /// JennyString and JennyStringC are the text forms of JennyTemp and JennyTempC, and
        /// JennyDouble equals JennyTemp. Keep these pairs equal if any one of them changes.
        /// </summary>
        public const int JennyInt = 8675309;
        public const double JennyTemp = 867530.9;
        public const double JennyTempC = 481943.8;
        public const double JennyDouble = 867530.9;
        public const string JennyString = "867530.9";
        public const string JennyStringC = "481943.8";
        public const string SerializedNa = "USERSELECTEDNA";

        /// <summary>
        /// "Formerly ProbeRemovedSerialized" to include value from Constants
        /// Assigned value of -1 to be more descriptive
        /// </summary>
        public const string SerializedNaV2 = "-1";
        public const int SmallWidthResolution = 768;
        public const int SmallHeightResolution = 1280;

        /// <summary>
        /// The platform string is compared with the Platforms members, and the matching member
        /// picks the key prefix. A null or unmatched string throws a plain Exception instead of
        /// returning a key, so callers must pass a known platform.
        /// </summary>
        public static string UserExists(string rtp)
        {
            if (Platforms.iOS == rtp)
            {
                return "iOS_UserExists";
            }
            else if (Platforms.Android == rtp)
            {
                return "Android_UserExists";
            }
            else if (Platforms.Uwp == rtp)
            {
                return "UWP_UserExists";
            }
            throw new Exception("Unknown platform: " + rtp);
        }

        /// <summary>
        /// Username follows the same matching as UserExists, so one platform string always selects
        /// the same prefix for all three credential keys.
        /// </summary>
        public static string Username(string rtp)
        {
            if (Platforms.iOS == rtp)
            {
                return "iOS_Username";
            }
            else if (Platforms.Android == rtp)
            {
                return "Android_Username";
            }
            else if (Platforms.Uwp == rtp)
            {
                return "UWP_Username";
            }
            throw new Exception("Unknown platform: " + rtp);
        }

        /// <summary>
        /// Password follows the same matching. SaveCredentials may remove this key on its own while
        /// the Username and UserExists keys stay.
        /// </summary>
        public static string Password(string rtp)
        {
            if (Platforms.iOS == rtp)
            {
                return "iOS_Password";
            }
            else if (Platforms.Android == rtp)
            {
                return "Android_Password";
            }
            else if (Platforms.Uwp == rtp)
            {
                return "UWP_Password";
            }
            throw new Exception("Unknown platform: " + rtp);
        }

        #endregion

        public const string HasCheckedForLegacyCredentials = "HasCheckedForLegacyCredentials";
    }
}
