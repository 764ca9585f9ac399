using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Models.Message;
using AlnoVio.Core.Services.Responses;
using AssessmentAlias = AlnoVio.Core.Services.RensaZaApi.ResponseModels.AssessmentAlias;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Contract for every call to the server: authentication, pulling definitions and pushing
    /// entries, logs, media and database files.
    /// </summary>
    public interface IApiDataService
    {
        /// <summary>
        /// When clearAuthHeadersIfUnsuccessful is true (the default), a failed check leaves no
        /// stale auth headers on later calls.
        /// </summary>
        Task<bool> CheckAuthentication(AccountSettings accountSettings, bool useV3,
            bool clearAuthHeadersIfUnsuccessful = true);

        /// <summary>
        /// Maps an identifier to the time its data should be sent again; the result can be passed
        /// to the ScheduleResends methods.
        /// </summary>
        Task<Dictionary<string, DateTime>> CheckResendSchedule();
        Task<DataResult<IList<ChecklistDefinition>>> GetChecklistDefinitions();
        Task<DataResult<IList<Assessment>>> GetAssessments();
        Task<DataResult<CustomerInfo>> GetCustomerInfo();
        Task<DataResult<IList<TimedLogDefinition>>> GetTimedLogDefinitions();
        Task<DataResult<IList<TaskDefinition>>> GetTaskDefinitions();
        Task<bool> SaveTaskEntries(ICollection<TaskEntry> entries);
        Task<bool> SaveTaskEntry(TaskEntry entry);
        Task<bool> SaveTaskResponseEntries(ICollection<TaskResponseEntry> entries);
        Task<bool> SaveTaskResponseEntry(TaskResponseEntry entry);
        Task<bool> SaveClientMessageEntry(ClientMessageEntry entry);
        Task<IList<ClientMessageDefinition>> GetMessageDefinitions();

        Task<bool> SaveChecklistItems(
            ICollection<ChecklistItemSyncData> entries);

        Task<bool> SaveTimedLogTasks(
            ICollection<TimedLogTask> tasks);

        /// <summary>
        /// Each NeedsUpdate call takes the hash of the locally stored data, so the download can be
        /// skipped when it is unchanged.
        /// </summary>
        Task<bool> ChecklistDefinitionsNeedUpdate(string hash);

        Task<bool> CustomerInfoNeedsUpdate(string hash);

        Task<bool> TimedLogDefinitionsNeedUpdate(string hash);

        Task SaveDeviceDiagnostics(DeviceDiagnostics diagnostics);

        Task<bool> SaveDeviceLogs(
            ICollection<LogEntry> entries);

        Task<string> GetNewChecklistImagePackUrl(string hash);

        /// <summary>
        /// Returns the whole file in memory as a byte array, so callers should expect large files
        /// to cost memory.
        /// </summary>
        Task<byte[]> DownloadFile(string url);

        /// <summary>
        ///     Upload the database. Returns false if the upload fails
        /// </summary>
        /// <param name="destinationPath">The file path that should be requested on the server</param>
        /// <returns>True if uploaded, false if it failed</returns>
        Task<bool> UploadDatabase(string destinationPath);

        /// <summary>
        /// Works like UploadDatabase, but for the logging database.
        /// </summary>
        Task<bool> UploadLoggingDatabase(string destinationPath);

        Task<bool> DelayedMediaUploadMeta(string assessment, string period, string organization, string category,
            string question,
            string photoPath, bool isCIPhoto = false);

        /// <summary>
        /// If destinationPath is null the implementation picks the destination; compress is off
        /// unless requested.
        /// </summary>
        Task<string> UploadMediaFile(string currentFilePath, string destinationPath = null, bool compress = false);
        Task<bool> RegisterOneTimeCode(string code);

        /// <summary>
        /// clearAuthHeadersIfUnsuccessful has the same meaning here as in CheckAuthentication.
        /// </summary>
        Task<bool> InviteCodeAuth(string invite, string qrAccountName, bool clearAuthHeadersIfUnsuccessful = true);

        Task<bool> RefreshTokens(bool forceRefresh = false, bool validateToken = false);

        /// <summary>
        /// Send FCM device token to server. If the api 404s / says token invalid then try refreshing the tokens since our token has possibly expired. Don't refresh if it fails again.
        /// </summary>
        /// <returns>success of sending device token to server</returns>
        Task<bool> UploadNotificationToken();

        /// <summary>
        /// Use an api call to double check the tokens are correct. Perhaps the credential has changed recently and we need to loop for a new one.
        /// </summary>
        /// <returns>True if the server responds with success for the api call that requires an api token.</returns>
        Task<bool> ValidateTokenWithServer();

        /// <summary>
        /// By default the new tokens are checked against the server before being trusted.
        /// </summary>
        Task<bool> ResetToken(string authToken, string refreshToken, bool validateToken = true);

        Task SaveAssessmentItems(Assessment assessment, Dictionary<string, string> meta,
            ICollection<ChecklistItemSyncData> entries);

        Task<string> GetNewAssessmentImagePackUrl(string hash);

        Task<bool> AssessmentsNeedUpdate();

        Task<DataResult<IList<AssessmentRevision>>> GetAssessmentRevisions();

        /// <summary>
        /// The assessment id is passed as a string.
        /// </summary>
        Task<DataResult<IList<AssessmentLocation>>> GetAssignment(string mobileAssessmentIdString);

        Task<DataResult<IList<AssessmentLocationStatus>>> GetStoreStatus(Assessment assessment);

        /// <summary>
        /// AssessmentAlias here is the API response model, chosen by the using alias above, not a
        /// same-named type in the models namespace.
        /// </summary>
        Task<DataResult<AssessmentAlias>> GetAssessmentDictionary();
    }
}
