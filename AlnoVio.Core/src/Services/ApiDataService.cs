/*
 * Implements IApiDataService as a thin front over an ApiV3DataService that the constructor builds
 * itself. Nearly every fetch, save, token and media call is forwarded to that instance, and its
 * result comes back unchanged. The only logic of its own is a few guards: a reachability check
 * before authentication, local token checks that can answer token calls without reaching the
 * server, path checks on media upload, and building destination names when uploading the local
 * .db3 database files. Account settings are loaded lazily from the settings service, and the v3
 * instance gets its 401 handler through SetupV3ApiDataService.
 */
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Models.Message;
using AlnoVio.Core.Services.RensaZaApi;
using AlnoVio.Core.Services.RensaZaApi.ResponseModels;
using AlnoVio.Core.Services.Responses;
using AlnoVio.Logging;
using Newtonsoft.Json;
using PCLStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;

namespace AlnoVio.Core.Services
{
    [Obsolete("For /api/v3 use ApiV3DataService")]
    public class ApiDataService : IApiDataService
    {
        /// <summary>
        /// Backing cache for AccountSettings: it stays null until the first get, and assigning null
        /// makes the next get load from the settings service again.
        /// </summary>
        private AccountSettings _accountSettings;
        public AccountSettings AccountSettings
        {
            // The platform passed to the settings service is null when no device info service was
            // supplied.
            get => _accountSettings ?? (_accountSettings = _settingsService.GetAccountSettings(_deviceInfoService?.Platform));
            set => _accountSettings = value;
        }
        /// <summary>
        /// Read at the moment a 401 occurs, not when SetupV3ApiDataService runs, because the lambda
        /// given to the v3 service reads this property each time. Setting it later still takes
        /// effect.
        /// </summary>
        public Func<Task> UnauthorizedHandlingDelegate { get; set; }
        
        public const string DefaultHash = "noMd5";
        public const string DeviceIdHeaderKey = "HTTP_MOBILE_DEVICE_ID";
        
        private readonly IApiClient _apiClient;
        private readonly IFileSystemService _fileSystemService;
        private readonly IS3DataService _s3DataService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly ISettingsService _settingsService;
        private readonly IApiDataCache _apiDataCache;
        /// <summary>
        /// Typed as the interface but always holds the ApiV3DataService made in the constructor,
        /// which SetupV3ApiDataService relies on when it casts.
        /// </summary>
        private readonly IApiDataService _v3;

        private readonly IRensaZaDatabase _db;

        private Uri BaseUri => GetBaseUri(AccountSettings.AccountName);

        public ApiDataService(IApiClient apiClient, IDeviceInfoService deviceInfoService, IFileSystemService fileSystemService, IApiDataCache apiDataCache, ISettingsService settingsService, IRensaZaDatabase database)
        {
            _apiClient = apiClient;
            _apiDataCache = apiDataCache;
            _deviceInfoService = deviceInfoService;
            _fileSystemService = fileSystemService;
            _settingsService = settingsService;
            _db = database;
            // The v3 service below receives this same S3 instance, so both share one S3 client
            // built from the same settings.
            _s3DataService = new S3DataService(_settingsService);
            // The v3 service gets the same device info, settings, file system and database as this
            // class. Because of that, state changed through either one is seen by both.
            _v3 = new ApiV3DataService(deviceInfoService, settingsService, fileSystemService, _s3DataService, _db);
        }

        /// <summary>
        /// The cast always succeeds because the constructor always assigns an ApiV3DataService to
        /// _v3. On a 401 that instance runs the UnauthorizedHandlingDelegate property when one is
        /// set (the full sign-out), else the delegate given here.
        /// </summary>
        public async void SetupV3ApiDataService(Func<Task> unauthorizedDelegate)
        {
            ((ApiV3DataService)_v3).Initialize(() => (UnauthorizedHandlingDelegate ?? unauthorizedDelegate)());
        }
        
        #region Authentication endpoints

        /// <summary>
        /// Returns false without contacting the server when the API for the given account is
        /// reported unreachable. Otherwise the result is whatever the v3 authentication check
        /// returns.
        /// </summary>
        public async Task<bool> CheckAuthentication(AccountSettings accountSettings, bool useV3, bool clearAuthHeadersIfUnsuccessful = true)
        {
            var accessible = await _deviceInfoService?.IsApiReachable(accountSettings.AccountName);
            if (!accessible)
            {
                Logger.Error("Unable to Check authentication. API is not reachable.");
                return false;
            }
            // The v3 call always receives true for its second argument, whatever was passed as
            // useV3.
            return await _v3.CheckAuthentication(accountSettings, true, clearAuthHeadersIfUnsuccessful);
        }

        #endregion

        #region Fetching methods

        public async Task<Dictionary<string, DateTime>> CheckResendSchedule()
        {
            return await _v3.CheckResendSchedule();
        }

        public async Task<bool> ChecklistDefinitionsNeedUpdate(string hash)
        {
            return await _v3.ChecklistDefinitionsNeedUpdate(hash);
        }

        public async Task<bool> CustomerInfoNeedsUpdate(string hash)
        {
            return await _v3.CustomerInfoNeedsUpdate(hash);
        }

        public async Task<bool> TimedLogDefinitionsNeedUpdate(string hash)
        {
            return await _v3.TimedLogDefinitionsNeedUpdate(hash);
        }

        public async Task<DataResult<IList<ChecklistDefinition>>> GetChecklistDefinitions()
        {
            return await _v3.GetChecklistDefinitions();
        }

        public async Task<DataResult<IList<TimedLogDefinition>>> GetTimedLogDefinitions()
        {
            return await _v3.GetTimedLogDefinitions();
        }

        #endregion

        #region Create/Save methods

        public async Task<bool> SaveTaskEntry(TaskEntry entry)
        {
            return await _v3.SaveTaskEntry(entry);
        }

        public async Task<bool> SaveTaskResponseEntry(TaskResponseEntry entry)
        {
            return await _v3.SaveTaskResponseEntry(entry);
        }

        public async Task<bool> SaveTaskEntries(ICollection<TaskEntry> entries)
        {
            return await _v3.SaveTaskEntries(entries);
        }

        public async Task<bool> SaveTaskResponseEntries(ICollection<TaskResponseEntry> entries)
        {
            return await _v3.SaveTaskResponseEntries(entries);
        }

        public async Task<DataResult<IList<TaskDefinition>>> GetTaskDefinitions()
        {
            return await _v3.GetTaskDefinitions();
        }

        public async Task<bool> SaveClientMessageEntry(ClientMessageEntry entry)
        {
            return await _v3.SaveClientMessageEntry(entry);
        }

        public async Task<IList<ClientMessageDefinition>> GetMessageDefinitions()
        {
            return await _v3.GetMessageDefinitions();
        }

        public async Task<byte[]> DownloadFile(string url) 
        {
            return await _v3.DownloadFile(url); 
        }

        public async Task<string> GetNewChecklistImagePackUrl(string hash)
        {
            return await _v3.GetNewChecklistImagePackUrl(hash);
        }

        public async Task<bool> ResetToken(string authToken, string refreshToken, bool validateToken = true)
        {
            return await _v3.ResetToken(authToken, refreshToken, validateToken);
        }

        public async Task<DataResult<CustomerInfo>> GetCustomerInfo()
        {
            return await _v3.GetCustomerInfo();
        }

        public async Task<bool> SaveChecklistItems(ICollection<ChecklistItemSyncData> entries)
        {
            return await _v3.SaveChecklistItems(entries);
        }

        public async Task<bool> SaveTimedLogTasks(ICollection<TimedLogTask> tasks)
        {
            return await _v3.SaveTimedLogTasks(tasks);
        }

        public async Task SaveDeviceDiagnostics(DeviceDiagnostics diagnostics)
        {
            await _v3.SaveDeviceDiagnostics(diagnostics);
        }

        public async Task<bool> SaveDeviceLogs(ICollection<LogEntry> entries)
        {
            return await _v3.SaveDeviceLogs(entries);
        }

        #endregion

        #region Database sync methods

        /// <summary>
        /// Uploads the main local database file through UploadMediaFile with compression on, and
        /// reports success when that call returns a non-null path.
        /// </summary>
        public async Task<bool> UploadDatabase(string destinationPath)
        {
            if(string.IsNullOrEmpty(destinationPath))
            {
                Logger.Error("Unable to upload database with a null or empty destination path.");
                return false;
            }
            var localStorage = FileSystem.Current.LocalStorage;
            // The source is always AlnoVio.db3 in PCLStorage's local storage folder, whatever the
            // destination is.
            var filePath = System.IO.Path.Combine(localStorage.Path, "AlnoVio.db3");
            var fileName = "AlnoVio" + DateTime.Now.ToString("yyyy-MM-dd-h:mm") + ".db3";
            // A destination ending in .db3 is used as the full file path, so "exports/device.db3"
            // stays as it is. Any other value is treated as a folder: "exports" becomes "exports"
            // combined with the generated AlnoVio-plus-local-time name.
            var fileDestinationPath = destinationPath.EndsWith(".db3") ? destinationPath : System.IO.Path.Combine(destinationPath, fileName);
            Logger.Info("Source database path for upload: " + filePath + ", filename: " + fileDestinationPath);
            // The empty-destination guard above means the ArgumentException in UploadMediaFile
            // cannot fire from here.
            var db = await UploadMediaFile(filePath, destinationPath: fileDestinationPath, true);
            return db != null;
        }

        /// <summary>
        /// Same flow as UploadDatabase, but the source file is Logs.db3 and the generated name ends
        /// in Logging.db3.
        /// </summary>
        public async Task<bool> UploadLoggingDatabase(string destinationPath)
        {
            if (string.IsNullOrEmpty(destinationPath))
            {
                Logger.Error("Unable to upload database with a null or empty destination path.");
                return false;
            }
            var localStorage = FileSystem.Current.LocalStorage;
            var filePath = System.IO.Path.Combine(localStorage.Path, "Logs.db3");
            var fileName = "AlnoVio" + DateTime.Now.ToString("yyyy-MM-dd-h:mm") + "Logging.db3";
            var fileDestinationPath = destinationPath.EndsWith(".db3") ? destinationPath : System.IO.Path.Combine(destinationPath, fileName);
            Logger.Info("Source database path for upload: " + filePath + ", filename: " + fileDestinationPath);
            var db = await UploadMediaFile(filePath, destinationPath: fileDestinationPath, true);
            return db != null;
        }

        #endregion

        #region Media upload

        public async Task<bool> DelayedMediaUploadMeta(string assessment, string period, string organization, string category, string question, string photoPath, bool isCIPhoto = false)
        {
            return await _v3.DelayedMediaUploadMeta(assessment, period, organization, category, question, photoPath, isCIPhoto);
        }
        
        /// <summary>
        /// Returns the path the v3 upload returns. If the source path is one of the two markers
        /// checked below, it returns that path without uploading.
        /// </summary>
        public async Task<string> UploadMediaFile(string currentFilePath, string destinationPath, bool compress = false)
        {
            var cleanPath = currentFilePath;

            // A null currentFilePath fails the equality test and then throws
            // NullReferenceException on Contains. The destination check runs only after this
            // marker check, so a marker path returns even when the destination is empty.
            if (cleanPath == "USERSELECTEDNA" || cleanPath.Contains("cm-app2-staging"))
            {
                Logger.Info($"FilePath found to be redundant on upload verification: FilePath - {cleanPath}");
                return (cleanPath);
            }
            
            if (string.IsNullOrEmpty(destinationPath))
            {
                // Thrown rather than logged, so callers get an exception, not a null path, when no
                // destination is given.
                throw new ArgumentException("A non-empty destination file path must be provided for v3", nameof(destinationPath));
            }

            return await _v3.UploadMediaFile(currentFilePath, destinationPath: destinationPath, compress);
        }
        #endregion

        private static Uri BuildFullUri(Uri baseUri, string relativeUri, IEnumerable<KeyValuePair<string, string>> queryParams)
        {
            var path = new Uri(baseUri, relativeUri);
            var fullUri = new UriBuilder(path);
            var query = string.Join("&", queryParams.Select(param => param.Key + "=" + Uri.EscapeDataString(param.Value ?? string.Empty)));
            fullUri.Query = query;
            return fullUri.Uri;
        }

        private Uri GetBaseUri(string accountName)
        {
            var uri = _deviceInfoService.GetBaseUri(accountName);
            if (uri == null)
            {
                Logger.Error("Error creating base URI for accountName = " + accountName);
                return new Uri("https://tabletapi.example");
            }

            return uri;
        }

        /// <summary>
        /// Forwards invite-code sign-in to the v3 service; whether auth headers are cleared on
        /// failure is left to the flag.
        /// </summary>
        public async Task<bool> InviteCodeAuth(string invite, string qrAccountName, bool clearAuthHeadersIfUnsuccessful = true)
        {
            return await _v3.InviteCodeAuth(invite, qrAccountName, clearAuthHeadersIfUnsuccessful);
        }

        /// <summary>
        /// Local settings decide whether the server is contacted at all. The v3 refresh runs only
        /// when any of these holds: tokens are valid and expired, forceRefresh is set, or
        /// validateToken is set. Otherwise the result is true at once. For example, valid unexpired
        /// tokens with both flags false return true with no network call. Valid expired tokens call
        /// the v3 refresh with (false, false).
        /// </summary>
        public async Task<bool> RefreshTokens(bool forceRefresh = false, bool validateToken = false)
        {
            var localTokenValid = _settingsService.IsTokensValid() && _settingsService.IsTokenExpired();

            return !(localTokenValid || forceRefresh || validateToken) || await _v3.RefreshTokens(forceRefresh, validateToken);
        }

        /// <summary>
        /// Any exception from the v3 upload is logged by message only and turned into false, so
        /// callers never see it thrown.
        /// </summary>
        public async Task<bool> UploadNotificationToken()
        {
            try
            {
                return await _v3.UploadNotificationToken();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// No valid local tokens counts as success, so this returns true without a server call.
        /// </summary>
        public async Task<bool> ValidateTokenWithServer()
        {

            if (!_settingsService.IsTokensValid())
            {
                return true;
            }
            // Expiry is checked before validation, so an expired token is force-refreshed instead
            // of being sent to the server for validation.
            if (_settingsService.IsTokenExpired())
            {
                return await _v3.RefreshTokens(true, false);
            }
            return await _v3.ValidateTokenWithServer();
        }

        public async Task<DataResult<IList<AssessmentLocation>>> GetAssignment(string mobileAssessmentIdString)
        {
            return await _v3.GetAssignment(mobileAssessmentIdString);
        }

        public async Task<bool> AssessmentsNeedUpdate()
        {
            return await _v3.AssessmentsNeedUpdate();
        }

        public async Task SaveAssessmentItems(Models.Assessment.Assessment assessment, Dictionary<string, string> meta,
            ICollection<ChecklistItemSyncData> entries)
        {
            await _v3.SaveAssessmentItems(assessment, meta, entries);
        }

        public async Task<string> GetNewAssessmentImagePackUrl(string hash)
        {
            return await _v3.GetNewAssessmentImagePackUrl(hash);
        }

        public async Task<DataResult<IList<Models.Assessment.AssessmentLocationStatus>>> GetStoreStatus(Models.Assessment.Assessment assessment)
        {
            return await _v3.GetStoreStatus(assessment);
        }

        public async Task<DataResult<IList<Models.Assessment.Assessment>>> GetAssessments()
        {
            return await _v3.GetAssessments();
        }

        /// <summary>
        /// Returns the v3 task directly instead of awaiting it, so any fault surfaces where the
        /// caller awaits it.
        /// </summary>
        public Task<DataResult<AssessmentAlias>> GetAssessmentDictionary()
        {
            return _v3.GetAssessmentDictionary();
        }
        
        public async Task<DataResult<IList<AssessmentRevision>>> GetAssessmentRevisions()
        {
            return await _v3.GetAssessmentRevisions();
        }

        /// <summary>
        /// Registration of the one-time code is done entirely by the v3 service, and its result is
        /// returned as given.
        /// </summary>
        public async Task<bool> RegisterOneTimeCode(string code)
        {
            return await _v3.RegisterOneTimeCode(code);
        }
    }
}
