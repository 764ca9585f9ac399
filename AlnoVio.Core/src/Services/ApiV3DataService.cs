/*
 * Talks to the account server's /api/v3 JSON routes and, for assessments, to a separate assessment
 * server, mapping each reply onto the app's models. Almost every call goes through
 * SendAuthorizedAsync. It first refreshes an expired access token under _refreshLock, then applies
 * the stored token and turns a 401 into OnUnauthorized, which clears the refused pair, runs the
 * sign-out delegate and throws. Sessions from sign-in, invite code, refresh or ResetToken all go
 * through StoreSession, which writes the pair and its expiry times to settings. The definition
 * fetches store the server's key for each section, and StatusUrl later sends those keys back to
 * ask whether a section has changed. Initialize must be called before a 401 can reach the app's
 * sign-out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Models.Message;
using AlnoVio.Core.Services.RensaZaApi.RequestModels;
using AlnoVio.Core.Services.RensaZaApi.ResponseModels;
using AlnoVio.Core.Services.Responses;
using AlnoVio.Logging;
using Newtonsoft.Json;
using AssessmentAlias = AlnoVio.Core.Services.RensaZaApi.ResponseModels.AssessmentAlias;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// The /api/v3 JSON client of the account server. Authenticated calls carry the stored access
    /// token as a Bearer token; a 401 on any of them runs the unauthorized delegate given to
    /// Initialize (the app's sign-out) and then throws UnauthorizedAccessException to the caller.
    /// Failed fetches return null.
    /// </summary>
    public class ApiV3DataService : BaseHttpClientService, IApiDataService
    {
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly ISettingsService _settingsService;
        private readonly IFileSystemService _fileSystemService;
        private readonly IS3DataService _s3DataService;
        private readonly IRensaZaDatabase _db;
        /// <summary>
        /// Reads the expiry timestamps from the access and refresh tokens, which StoreSession and
        /// ResetToken use.
        /// </summary>
        private readonly IJwtService _jwtService = new JwtService();
        /// <summary>
        /// Stays null until Initialize runs; until then a 401 still clears the tokens and throws,
        /// but nothing signs out.
        /// </summary>
        private Func<Task> _unauthorizedDelegate;
        /// <summary>
        /// Admits one holder at a time, so concurrent callers that all find an expired token
        /// trigger a single refresh. It is not reentrant, so code holding it must never wait on it
        /// again.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _refreshLock = new System.Threading.SemaphoreSlim(1, 1);

        public ApiV3DataService(IDeviceInfoService deviceInfoService, ISettingsService settingsService, IFileSystemService fileSystemService, IS3DataService s3DataService, IRensaZaDatabase database)
        {
            _deviceInfoService = deviceInfoService;
            _settingsService = settingsService;
            _fileSystemService = fileSystemService;
            _s3DataService = s3DataService;
            _db = database;
        }

        public void Initialize(Func<Task> unauthorizedDelegate)
        {
            _unauthorizedDelegate = unauthorizedDelegate;
        }

        private string TabletId => _deviceInfoService.UniqueDeviceId;

        private string OverrideUrl => _settingsService.GetString(SettingsKeys.ApiBaseUrlOverride, null);

        #region Request helpers

        /// <summary>
        /// The base URL, which already ends in a slash, comes from the device info service for the
        /// given account, or for the current one when accountName is null.
        /// </summary>
        private string ApiUrl(string route, string accountName = null)
        {
            return _deviceInfoService.GetBaseUrlWithEndingSlash(accountName) + route;
        }

        /// <summary>
        /// The assessment server is the one the location names (setting AssessmentServer), else
        /// the static assessment host; the override replaces either.
        /// </summary>
        private string AssessmentUrl(string route)
        {
            var server = OverrideUrl;
            if (string.IsNullOrEmpty(server))
            {
                // Reads the setting under the literal key "AssessmentServer".
                server = _settingsService.GetString("AssessmentServer", null);
                if (string.IsNullOrEmpty(server))
                {
                    server = $"{ApiV3Routes.AssessmentStaticServer}.{SettingsKeys.RensaZaUrl}";
                }
                // A host stored without a scheme gets https. An override URL is used exactly as it
                // is set and gets no scheme added.
                if (!server.StartsWith("http://") && !server.StartsWith("https://"))
                {
                    server = "https://" + server;
                }
            }
            // Trimming the trailing slash leaves exactly one slash between server and route.
            return server.TrimEnd('/') + "/" + route;
        }

        /// <summary>
        /// A full URL naming a fixed host (uploads, backups, device registration) goes to the
        /// override server instead when the override is set; its path is kept.
        /// </summary>
        private string Redirect(string url)
        {
            var overrideUrl = OverrideUrl;
            // Without an override, or for a URL that is not absolute, the URL is returned
            // unchanged.
            if (string.IsNullOrEmpty(overrideUrl) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return url;
            }
            // Only the host part is swapped: a URL with path "/upload?x=1" becomes the override
            // without its trailing slash plus "/upload?x=1".
            return overrideUrl.TrimEnd('/') + uri.PathAndQuery;
        }

        /// <summary>Sets the Bearer header from the stored token and returns that token.</summary>
        private string ApplyAuthHeaders()
        {
            var token = _settingsService.GetUserToken()?.AuthToken;
            // With no stored token the header set is cleared instead of sending an empty Bearer
            // value.
            AuthHeaders = string.IsNullOrEmpty(token)
                ? null
                : new Dictionary<string, string> { { SettingsKeys.AuthorizationHeader, "Bearer " + token } };
            // The token is returned so that OnUnauthorized can tell whether the refused token is
            // still the stored one.
            return token;
        }

        private static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Sends an authenticated request; an expired access token is first exchanged for a new pair
        /// (once for concurrent calls). A 401 runs the sign-out delegate and throws.
        /// </summary>
        private async Task<RensaZaApi.ResponseModels.ApiResponse<T>> SendAuthorizedAsync<T>(string url, HttpMethod method = null, object body = null)
        {
            // The refresh route is excluded because RefreshTokens calls this method while already
            // holding _refreshLock; waiting on the lock again would never return.
            if (url != ApiUrl(ApiV3Routes.Refresh) && _settingsService.IsTokensValid() && _settingsService.IsTokenExpired())
            {
                await _refreshLock.WaitAsync();
                try
                {
                    // Checked again after the lock is taken, because a caller that held the lock
                    // before may already have stored a fresh pair.
                    if (_settingsService.IsTokensValid() && _settingsService.IsTokenExpired())
                        await RefreshTokens(true);
                }
                finally
                {
                    _refreshLock.Release();
                }
            }
            // Headers are applied after any refresh, so the request carries the new token.
            var sentToken = ApplyAuthHeaders();
            // throwOnUnauthorized is false so that a 401 comes back as a status and can be handled
            // here, with the refused token known.
            var response = await SendRequestAsync(url, Deserialize<T>, method, includeAuthHeaders: true, requestBody: body, throwOnUnauthorized: false);
            // Other failures come back as an unsuccessful response with no data, which callers
            // read as null or false.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await OnUnauthorized(sentToken);
            }
            return response;
        }

        private async Task OnUnauthorized(string refusedToken)
        {
            Logger.Info("The API refused the stored token (401).");
            // A pair stored after the request went out (a sign-in meanwhile) is not the one refused.
            if (_settingsService.GetUserToken()?.AuthToken == refusedToken)
                _settingsService.ResetTokens();
            // An exception from the delegate is logged and swallowed, so callers always get the
            // UnauthorizedAccessException below.
            if (_unauthorizedDelegate != null)
            {
                try
                {
                    await _unauthorizedDelegate();
                }
                catch (Exception ex)
                {
                    Logger.Error("Unauthorized handler failed: " + ex.Message);
                }
            }
            // Always throws, so a 401 response is never returned to the callers of
            // SendAuthorizedAsync or DownloadFile.
            throw new UnauthorizedAccessException("API returned 401 (Unauthorized)");
        }

        private async Task<bool> PostAsync(string url, object body)
        {
            var response = await SendAuthorizedAsync<object>(url, HttpMethod.Post, body);
            // Success is read from the status alone; the reply body is ignored.
            return response.IsResponseSuccessful;
        }

        #endregion

        #region Authentication

        /// <summary>
        /// Stores a session's tokens with the expiry times read from them; the midpoint lies halfway
        /// between now and the access token's expiry.
        /// </summary>
        private void StoreSession(Session session)
        {
            var now = DateTime.UtcNow;
            var authExpiration = _jwtService.GetExpirationTimestamp(session.Token);
            // The midpoint is halfway to the access token's expiry: with now at 12:00 and expiry
            // at 13:00 it is 12:30. An expiry at or before now is used as the midpoint itself.
            _settingsService.SetUserToken(new UserToken
            {
                AuthToken = session.Token,
                RefreshToken = session.Refresh,
                AuthTokenExpiration = authExpiration,
                RefreshTokenExpiration = _jwtService.GetExpirationTimestamp(session.Refresh),
                MidPointExpiration = authExpiration > now ? now.AddTicks((authExpiration - now).Ticks / 2) : authExpiration
            });
            // The stored group id is only replaced when the session names a group, that is, when
            // GroupId is above zero.
            if (session.GroupId > 0)
            {
                _settingsService.AddOrUpdate(SettingsKeys.GroupId, session.GroupId);
            }
            if (session.TabletErrors != null)
            {
                foreach (var error in session.TabletErrors)
                    Logger.Warn("Server reported tablet error: " + error);
            }
        }

        /// <summary>
        /// Posts to a session route without a token; a 2xx with both tokens is stored.
        /// </summary>
        private async Task<bool> OpenSession(string url, object body, bool clearAuthHeadersIfUnsuccessful)
        {
            try
            {
                // Sent before any token is stored; the credentials or invite code in the body are
                // what authenticate it.
                var response = await SendRequestAsync(url, Deserialize<Session>, HttpMethod.Post, requestBody: body, throwOnUnauthorized: false);
                var session = response.ResponseData;
                // A success reply that lacks either token is treated as refused, so a half pair is
                // never stored.
                if (response.IsResponseSuccessful && !string.IsNullOrEmpty(session?.Token) && !string.IsNullOrEmpty(session.Refresh))
                {
                    StoreSession(session);
                    return true;
                }
                Logger.Info($"Authentication refused: [{(int)response.StatusCode}] {response.RawResponse}");
            }
            catch (Exception ex)
            {
                Logger.Error("Authentication failed: " + ex.Message);
            }

            // A refused or failed attempt clears the stored pair and the header only when the
            // caller asks, so a background check can fail and keep the current session.
            if (clearAuthHeadersIfUnsuccessful)
            {
                AuthHeaders = null;
                _settingsService.ResetTokens();
            }
            return false;
        }

        public Task<bool> CheckAuthentication(AccountSettings accountSettings, bool useV3, bool clearAuthHeadersIfUnsuccessful = true)
        {
            // Credential sign-in goes to the session route of the given account's server and sends
            // the tablet id along.
            return OpenSession(ApiUrl(ApiV3Routes.Session, accountSettings.AccountName),
                new { username = accountSettings.Username, password = accountSettings.Password, tablet_id = TabletId },
                clearAuthHeadersIfUnsuccessful);
        }

        public Task<bool> InviteCodeAuth(string invite, string qrAccountName, bool clearAuthHeadersIfUnsuccessful = true)
        {
            // The invite code goes to the token route of the account named by the scanned QR code.
            return OpenSession(ApiUrl(ApiV3Routes.Token, qrAccountName),
                new { invite_code = invite, tablet_id = TabletId },
                clearAuthHeadersIfUnsuccessful);
        }

        /// <summary>
        /// With validateToken and a token that has not expired, the token is checked with the
        /// server; otherwise the refresh token is exchanged for a new pair. A refused refresh token
        /// is a 401: sign-out.
        /// </summary>
        public async Task<bool> RefreshTokens(bool forceRefresh = false, bool validateToken = false)
        {
            // Validation only happens with a token that has not expired and no forced refresh;
            // every other case exchanges the refresh token.
            if (!forceRefresh && validateToken && !_settingsService.IsTokenExpired())
            {
                return await ValidateTokenWithServer();
            }

            var refreshToken = _settingsService.GetUserToken()?.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken))
            {
                Logger.Info("Unable to refresh tokens: no refresh token is stored.");
                return false;
            }

            // Goes through SendAuthorizedAsync, which skips its own refresh step for this route. A
            // refused refresh token therefore throws through OnUnauthorized and never returns
            // false.
            var response = await SendAuthorizedAsync<Session>(ApiUrl(ApiV3Routes.Refresh), HttpMethod.Post,
                new { refresh = refreshToken, tablet_id = TabletId });
            var session = response.ResponseData;
            // A success that lacks either token keeps the stored pair and returns false.
            if (!response.IsResponseSuccessful || string.IsNullOrEmpty(session?.Token) || string.IsNullOrEmpty(session.Refresh))
            {
                return false;
            }
            StoreSession(session);
            return true;
        }

        public async Task<bool> ValidateTokenWithServer()
        {
            // A plain status request with the stored keys; any 2xx means the token was accepted.
            var response = await SendAuthorizedAsync<Status>(StatusUrl(null, null, null));
            return response.IsResponseSuccessful;
        }

        public async Task<bool> ResetToken(string authToken, string refreshToken, bool validateToken = true)
        {
            // An expired pair is not stored over a held pair that is still valid; an expired held
            // pair is replaced and exchanged before the validation goes out.
            await _refreshLock.WaitAsync();
            try
            {
                if (_jwtService.GetExpirationTimestamp(authToken) > DateTime.UtcNow || _settingsService.IsTokenExpired())
                    StoreSession(new Session { Token = authToken, Refresh = refreshToken });
            }
            finally
            {
                _refreshLock.Release();
            }
            // Validation runs after the lock is released, because it goes through
            // SendAuthorizedAsync, which may take the lock itself.
            return !validateToken || await ValidateTokenWithServer();
        }

        public async Task<bool> UploadNotificationToken()
        {
            var token = _settingsService.NotificationToken;
            if (string.IsNullOrEmpty(token))
            {
                Logger.Info("No notification token to send.");
                return false;
            }

            var body = new { tablet_id = TabletId, token };
            // Returns true on the first success without refreshing.
            if (await PostAsync(ApiUrl(ApiV3Routes.UploadNotificationToken), body))
            {
                return true;
            }
            // The token may have expired: refresh once and try again.
            return await RefreshTokens(true) && await PostAsync(ApiUrl(ApiV3Routes.UploadNotificationToken), body);
        }

        public async Task<bool> RegisterOneTimeCode(string code)
        {
            // Sent without auth headers and without the 401 sign-out handling; an override server
            // replaces the fixed host.
            var response = await SendRequestAsync<object>(Redirect(ApiV3Routes.OneTimeCodeFullUrl), null, HttpMethod.Post,
                requestBody: new { code, tablet_id = TabletId }, throwOnUnauthorized: false);
            return response.IsResponseSuccessful;
        }

        #endregion

        #region Status

        /// <summary>
        /// The status route compares the keys the tablet holds with the server's; a section is
        /// true when its key differs.
        /// </summary>
        private string StatusUrl(string locationKey, string listsKey, string logsKey)
        {
            // A null key falls back to the stored key for that section, while an empty string is
            // sent as it is. This lets a caller ask about one section with its own hash and leave
            // the others at the stored values.
            return ApiUrl(ApiV3Routes.Status)
                   + "?location_key=" + Uri.EscapeDataString(locationKey ?? _settingsService.GetString(SettingsKeys.LocationApiKey, string.Empty))
                   + "&lists_key=" + Uri.EscapeDataString(listsKey ?? _settingsService.GetString(SettingsKeys.ListsApiKey, string.Empty))
                   + "&logs_key=" + Uri.EscapeDataString(logsKey ?? _settingsService.GetString(SettingsKeys.TimedLogsApiKey, string.Empty));
        }

        public async Task<bool> CustomerInfoNeedsUpdate(string hash)
        {
            // A null hash is sent as an empty key, not as the stored one.
            var response = await SendAuthorizedAsync<Status>(StatusUrl(hash ?? string.Empty, null, null));
            // A failed request or a missing flag counts as needing an update, so the caller
            // fetches again.
            return response.ResponseData?.Location ?? true;
        }

        public async Task<bool> ChecklistDefinitionsNeedUpdate(string hash)
        {
            var response = await SendAuthorizedAsync<Status>(StatusUrl(null, hash ?? string.Empty, null));
            return response.ResponseData?.Lists ?? true;
        }

        public async Task<bool> TimedLogDefinitionsNeedUpdate(string hash)
        {
            var response = await SendAuthorizedAsync<Status>(StatusUrl(null, null, hash ?? string.Empty));
            return response.ResponseData?.Logs ?? true;
        }

        public async Task<bool> AssessmentsNeedUpdate()
        {
            // Adds the stored assessments key to the three usual keys.
            var url = StatusUrl(null, null, null) + "&assessments_key=" + Uri.EscapeDataString(_settingsService.GetString(SettingsKeys.AssessmentsApiKey, string.Empty));
            var response = await SendAuthorizedAsync<AssessmentsStatus>(url);
            return response.ResponseData?.Assessments ?? true;
        }

        public async Task<Dictionary<string, DateTime>> CheckResendSchedule()
        {
            var response = await SendAuthorizedAsync<ResendSchedule>(ApiUrl(ApiV3Routes.ResendSchedule));
            var schedule = response.ResponseData;
            if (schedule == null)
            {
                return null;
            }

            var result = new Dictionary<string, DateTime>();
            // Parsed with the current culture. A date that does not parse leaves its key out, so
            // the result can be empty but is not null once the server replied.
            if (DateTime.TryParse(schedule.ResendStartDate, out var start))
                result["start"] = start;
            if (DateTime.TryParse(schedule.ResendEndDate, out var end))
                result["end"] = end;
            return result;
        }

        #endregion

        #region Definitions

        public async Task<DataResult<CustomerInfo>> GetCustomerInfo()
        {
            var response = await SendAuthorizedAsync<Location>(ApiUrl(ApiV3Routes.Locations));
            var location = response.ResponseData;
            if (location == null)
            {
                return null;
            }
            // Storing the returned key makes the next status check compare against this version.
            _settingsService.AddOrUpdate(SettingsKeys.LocationApiKey, location.Key, string.Empty);
            // The raw reply text and the key travel with the result, so the caller can cache the
            // document with its hash.
            return new HashableResult<CustomerInfo>(location.ToCustomerInfo(), response.RawResponse, location.Key);
        }

        public async Task<DataResult<IList<ChecklistDefinition>>> GetChecklistDefinitions()
        {
            var response = await SendAuthorizedAsync<ListsResponse>(ApiUrl(ApiV3Routes.Lists));
            var lists = response.ResponseData;
            if (lists == null)
            {
                return null;
            }

            var categories = new Dictionary<string, string>();
            // Unnamed categories are skipped. With duplicate names the later category's id wins.
            foreach (var category in lists.FilterCategories ?? new UserCategory[0])
            {
                if (category?.Name != null)
                    categories[category.Name] = category.Id.ToString();
            }

            // Each list is converted with its position in the server's order and the map from
            // category names to ids.
            IList<ChecklistDefinition> definitions = (lists.Lists ?? new RensaZaApi.ResponseModels.List[0])
                .Select((list, index) => list.ToChecklistDefinition(index, categories))
                .ToList();
            // The key is stored only after every list has been converted.
            _settingsService.AddOrUpdate(SettingsKeys.ListsApiKey, lists.Key, string.Empty);
            return new HashableResult<IList<ChecklistDefinition>>(definitions, response.RawResponse, lists.Key);
        }

        public async Task<DataResult<IList<TimedLogDefinition>>> GetTimedLogDefinitions()
        {
            var response = await SendAuthorizedAsync<TimedLogResponse>(ApiUrl(ApiV3Routes.TimedLogs));
            var logs = response.ResponseData;
            if (logs == null)
            {
                return null;
            }
            _settingsService.AddOrUpdate(SettingsKeys.TimedLogsApiKey, logs.Key, string.Empty);
            // The logs key is stored like the lists key; a reply without timed logs gives an empty
            // list.
            return new HashableResult<IList<TimedLogDefinition>>(logs.TimedLogs?.ToList().ToTimedLogDefinitions() ?? new List<TimedLogDefinition>(), response.RawResponse, logs.Key);
        }

        public async Task<DataResult<IList<TaskDefinition>>> GetTaskDefinitions()
        {
            var response = await SendAuthorizedAsync<TaskGroup>(ApiUrl(ApiV3Routes.Tasks));
            var group = response.ResponseData;
            // Task definitions carry no key, so the result is a plain DataResult without hashing.
            return group == null ? null : new DataResult<IList<TaskDefinition>>(group.Tasks?.ToList().ToTaskDefinitions() ?? new List<TaskDefinition>());
        }

        public async Task<IList<ClientMessageDefinition>> GetMessageDefinitions()
        {
            var response = await SendAuthorizedAsync<MessageGroup>(ApiUrl(ApiV3Routes.Messages));
            // A successful reply without messages gives an empty list, while a failed one gives
            // null, so callers can tell "none" from "unknown".
            return response.ResponseData?.Messages?.ToList().ToMessageDefinitions()
                   ?? (response.IsResponseSuccessful ? new List<ClientMessageDefinition>() : null);
        }

        /// <summary>
        /// v3 serves item images one by one (DownloadFile); it has no image packs.
        /// </summary>
        public Task<string> GetNewChecklistImagePackUrl(string hash)
        {
            Logger.Info("Image packs are not served by /api/v3.");
            return Task.FromResult<string>(null);
        }

        public Task<string> GetNewAssessmentImagePackUrl(string hash)
        {
            Logger.Info("Image packs are not served by /api/v3.");
            return Task.FromResult<string>(null);
        }

        public async Task<byte[]> DownloadFile(string url)
        {
            // There is no refresh step before a download, so an expired token is sent as it is and
            // a 401 signs out.
            var sentToken = ApplyAuthHeaders();
            // An override server replaces the file's host and keeps its path.
            var response = await DownloadFileAsync(Redirect(url), includeAuthHeaders: true, throwOnUnauthorized: false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await OnUnauthorized(sentToken);
            }
            return response.ResponseData;
        }

        #endregion

        #region Pushing entries

        public Task<bool> SaveTaskEntry(TaskEntry entry)
        {
            return PostAsync(ApiUrl(ApiV3Routes.Tasks), new
            {
                tablet_id = TabletId,
                title = entry.TaskTitle,
                description = entry.TaskDescription,
                group_id = entry.GroupId,
                created_at = entry.CreatedAt,
                comments = string.IsNullOrEmpty(entry.Comments) ? new string[0] : new[] { entry.Comments },
                images = entry.Images?.Select(i => new { path = i.S3Key, created_at = i.CreatedAt }).ToList()
            });
        }

        public Task<bool> SaveTaskResponseEntry(TaskResponseEntry entry)
        {
            return PostAsync(ApiUrl(ApiV3Routes.TaskResponses), new
            {
                tablet_id = TabletId,
                task_id = entry.ExternalTaskId,
                group_id = entry.GroupId,
                body = entry.ResponseDescription,
                created_at = entry.CreatedAt,
                images = entry.Images?.Select(i => new { path = i.S3Key, created_at = i.CreatedAt }).ToList()
            });
        }

        public async Task<bool> SaveTaskEntries(ICollection<TaskEntry> entries)
        {
            // Posts one entry at a time and stops at the first failure, returning false. Entries
            // posted before it stay sent, the rest are not tried, and an empty collection returns
            // true.
            foreach (var entry in entries)
            {
                if (!await SaveTaskEntry(entry))
                    return false;
            }
            return true;
        }

        public async Task<bool> SaveTaskResponseEntries(ICollection<TaskResponseEntry> entries)
        {
            foreach (var entry in entries)
            {
                if (!await SaveTaskResponseEntry(entry))
                    return false;
            }
            return true;
        }

        public Task<bool> SaveClientMessageEntry(ClientMessageEntry entry)
        {
            return PostAsync(ApiUrl(ApiV3Routes.BuildMessageResponseRoute(entry.ExternalMessageId)),
                new ClientMessageRequestApi { TabletId = TabletId, Response = entry.Response });
        }

        public Task<bool> SaveChecklistItems(ICollection<ChecklistItemSyncData> entries)
        {
            return PostAsync(ApiUrl(ApiV3Routes.Responses), new { tablet_id = TabletId, responses = entries });
        }

        public Task<bool> SaveTimedLogTasks(ICollection<TimedLogTask> tasks)
        {
            return PostAsync(ApiUrl(ApiV3Routes.TimedLogResponses), new { tablet_id = TabletId, log_task_responses = tasks });
        }

        public async Task SaveDeviceDiagnostics(DeviceDiagnostics diagnostics)
        {
            // The result is ignored. A null diagnostics object still posts the OS and platform,
            // with the other fields null. UsedRam is formatted with up to two decimals: 512.456
            // becomes "512.46".
            await PostAsync(ApiUrl(ApiV3Routes.Diagnostics), new DiagnosticsRequest
            {
                TabletId = TabletId,
                Data = new DiagnosticData
                {
                    OSVersion = _deviceInfoService.OsVersion?.ToString(),
                    AppVersion = diagnostics?.AppVersion,
                    DeviceVersion = _deviceInfoService.Platform,
                    BatteryLevel = diagnostics?.GetBatteryLevelDescription(),
                    Uptime = diagnostics?.GetUptimeDescription(),
                    AppBuildNumber = diagnostics?.AppBuild,
                    RamUsage = diagnostics?.UsedRam?.ToString("0.##")
                }
            });
        }

        public Task<bool> SaveDeviceLogs(ICollection<LogEntry> entries)
        {
            // The log level is sent as its enum member name.
            return PostAsync(ApiUrl(ApiV3Routes.Logs), new
            {
                tablet_id = TabletId,
                logs = entries.Select(e => new { e.TimeStamp, e.Message, LogLevel = e.LogLevel.ToString() }).ToList()
            });
        }

        #endregion

        #region Media

        /// <summary>
        /// A destination that is a full URL is the file service: the bytes are posted there
        /// (gzip-compressed on request) and the reply text is the stored file's URL. Any other
        /// destination is an S3 key.
        /// </summary>
        public async Task<string> UploadMediaFile(string currentFilePath, string destinationPath = null, bool compress = false)
        {
            // A null or relative destination is not an absolute URI, so it goes to S3 as a key.
            if (!Uri.TryCreate(destinationPath, UriKind.Absolute, out _))
            {
                return await _s3DataService.UploadMediaFile(currentFilePath, destinationPath);
            }

            var bytes = File.ReadAllBytes(currentFilePath);
            if (compress)
            {
                using (var output = new MemoryStream())
                {
                    // Disposing the gzip stream before ToArray flushes the compressed data and the
                    // gzip trailer into output; reading earlier would give a truncated archive.
                    using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    {
                        gzip.Write(bytes, 0, bytes.Length);
                    }
                    bytes = output.ToArray();
                }
            }

            var sentToken = ApplyAuthHeaders();
            try
            {
                // The reply text is trimmed so that surrounding whitespace or newlines do not end
                // up in the returned URL.
                var response = await UploadDataAsync(Redirect(destinationPath), s => s.Trim(), bytes, includeAuthHeaders: true);
                if (!response.IsResponseSuccessful)
                {
                    return null;
                }
                // An empty reply falls back to the destination URL itself, and a failed upload
                // returns null.
                return string.IsNullOrEmpty(response.ResponseData) ? destinationPath : response.ResponseData;
            }
            catch (UnauthorizedAccessException)
            {
                // The upload helper throws on a 401 instead of returning it. OnUnauthorized clears
                // the pair, runs the sign-out and throws its own UnauthorizedAccessException in
                // place of this one.
                await OnUnauthorized(sentToken);
                throw;
            }
        }

        public Task<bool> UploadDatabase(string destinationPath)
        {
            // The main database file in local storage, with ".db3" as the suffix of the generated
            // name.
            return UploadDatabaseFile("AlnoVio.db3", ".db3", destinationPath);
        }

        public Task<bool> UploadLoggingDatabase(string destinationPath)
        {
            // The logging database file, with "Logging.db3" as the suffix of the generated name.
            return UploadDatabaseFile("Logs.db3", "Logging.db3", destinationPath);
        }

        /// <summary>
        /// A destination ending in ".db3" is the file's full path; any other is its folder, to
        /// which a timestamped name is added.
        /// </summary>
        private async Task<bool> UploadDatabaseFile(string databaseFile, string nameSuffix, string destinationPath)
        {
            if (string.IsNullOrEmpty(destinationPath))
            {
                Logger.Error("Unable to upload database with a null or empty destination path.");
                return false;
            }
            var filePath = Path.Combine(PCLStorage.FileSystem.Current.LocalStorage.Path, databaseFile);
            // The name is "AlnoVio" followed by the local time in the pattern yyyy-MM-dd-h:mm and
            // the suffix.
            var fileName = "AlnoVio" + DateTime.Now.ToString("yyyy-MM-dd-h:mm") + nameSuffix;
            // A folder destination, with or without a trailing slash, gets exactly one slash
            // before the generated name.
            var destination = destinationPath.EndsWith(".db3") ? destinationPath : destinationPath.TrimEnd('/') + "/" + fileName;
            // Always compressed. A destination that is not an absolute URL goes to S3 through
            // UploadMediaFile. Success means a non-null URL or key came back.
            return await UploadMediaFile(filePath, destination, true) != null;
        }

        public async Task<bool> DelayedMediaUploadMeta(string assessment, string period, string organization, string category, string question, string photoPath, bool isCIPhoto = false)
        {
            // Goes to the assessment server; the body's property names are the parameter names.
            return await PostAsync(AssessmentUrl(ApiV3Routes.AssessmentDelayedPhotoUpload), new
            {
                assessment, period, organization, category, question, photoPath, isCIPhoto
            });
        }

        #endregion

        #region Assessments

        public async Task<DataResult<IList<Assessment>>> GetAssessments()
        {
            var response = await SendAuthorizedAsync<AssessmentPool[]>(AssessmentUrl(ApiV3Routes.AssessmentContent));
            var pools = response.ResponseData;
            // Each pool is converted with its position in the reply.
            return pools == null ? null : new DataResult<IList<Assessment>>(pools.Select((pool, index) => pool.ToAssessment(index)).ToList());
        }

        public async Task<DataResult<IList<AssessmentRevision>>> GetAssessmentRevisions()
        {
            var response = await SendAuthorizedAsync<RevisionPool[]>(AssessmentUrl(ApiV3Routes.AssessmentRevisions));
            var revisions = response.ResponseData;
            return revisions == null ? null : new DataResult<IList<AssessmentRevision>>(revisions.Select((revision, index) => revision.ToAssessmentRevision(index)).ToList());
        }

        public async Task<DataResult<IList<AssessmentLocation>>> GetAssignment(string mobileAssessmentIdString)
        {
            var response = await SendAuthorizedAsync<Assignment>(AssessmentUrl(ApiV3Routes.AssessmentAssignments + "/" + Uri.EscapeDataString(mobileAssessmentIdString)));
            var assignment = response.ResponseData;
            if (assignment == null)
            {
                return null;
            }
            // All designations' locations are flattened into one list, and each location is
            // converted together with its designation. A missing array at either level adds
            // nothing.
            IList<AssessmentLocation> locations = (assignment.Designations ?? new Designation[0])
                .SelectMany(d => (d.AssessmentLocations ?? new AssignedLocation[0]).Select(l => l.ToAssessmentLocation(d)))
                .ToList();
            return new DataResult<IList<AssessmentLocation>>(locations);
        }

        public async Task<DataResult<IList<Models.Assessment.AssessmentLocationStatus>>> GetStoreStatus(Assessment assessment)
        {
            // Null ids are sent as empty query values.
            var url = AssessmentUrl(ApiV3Routes.AssessmentLocationStatus)
                      + "?assessment=" + Uri.EscapeDataString(assessment.AssessmentStringId ?? string.Empty)
                      + "&period=" + Uri.EscapeDataString(assessment.Occurrence ?? string.Empty);
            var response = await SendAuthorizedAsync<RensaZaApi.ResponseModels.AssessmentLocationStatus[]>(url);
            var statuses = response.ResponseData;
            return statuses == null ? null : new DataResult<IList<Models.Assessment.AssessmentLocationStatus>>(
                statuses.Select(s => s.ToAssessmentLocationStatus(assessment.AssessmentStringId, assessment.Occurrence)).ToList());
        }

        public async Task<DataResult<AssessmentAlias>> GetAssessmentDictionary()
        {
            var response = await SendAuthorizedAsync<AssessmentAlias>(AssessmentUrl(ApiV3Routes.AssessmentAliasDictionary));
            return response.ResponseData == null ? null : new DataResult<AssessmentAlias>(response.ResponseData);
        }

        /// <summary>
        /// A refused push throws ApiException with the status, so the entries stay unsynced.
        /// </summary>
        public async Task SaveAssessmentItems(Assessment assessment, Dictionary<string, string> meta, ICollection<ChecklistItemSyncData> entries)
        {
            var response = await SendAuthorizedAsync<object>(AssessmentUrl(ApiV3Routes.AssessmentComplete), HttpMethod.Post, new
            {
                tablet_id = TabletId,
                assessment = assessment?.AssessmentStringId,
                occurrence = assessment?.Occurrence,
                meta,
                entries
            });
            // Only non-401 failures reach this check, because a 401 has already thrown
            // UnauthorizedAccessException.
            if (!response.IsResponseSuccessful)
            {
                throw new ApiException("Unable to save assessment items: " + response.RawResponse) { StatusCode = response.StatusCode };
            }
        }

        #endregion
    }
}
