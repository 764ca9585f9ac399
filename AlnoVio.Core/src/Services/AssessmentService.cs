/*
 * Keeps the device's assessment data in step with the server and answers assessment queries from
 * the local database. Definitions pulled from the API are stored as assessments, categories, item
 * definitions and corrective actions. Locations, employees and store statuses replace their tables
 * wholesale inside transactions. Answers recorded through SetValue become checklist item entries,
 * update the item row and recompute the location's completion percentage. PushAssessmentItems
 * later sends unsynced entries grouped by organization and assessment and marks them synced, while
 * UploadUnsynchronizedMedia uploads photos and writes the returned media id back into items and
 * entries so the next push carries it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AssessmentItemType = AlnoVio.Core.ChecklistItemType;
using AssessmentLocationStatus = AlnoVio.Core.Models.Assessment.AssessmentLocationStatus;
using AlnoVio.Core.Models;
using AlnoVio.Logging;
using AlnoVio.Core.Extensions;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Services.RensaZaApi.ResponseModels;
using AlnoVio.Core.Services.Responses;
using System.Net;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.IO;
using Newtonsoft.Json;
using AlnoVio.Core.Models.Assessment;
using NodaTime;
using NodaTime.TimeZones;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Every public query reads the injected database directly, apart from the display-name caches
    /// and the alias dictionary held in fields. Methods that write several tables wrap the writes
    /// in RunInTransaction so a failure partway leaves the previous rows in place.
    /// </summary>
    public class AssessmentService : IAssessmentService
    {
        /// <summary>
        /// These events are raised only through the three Dispatch methods below. No other method
        /// of this class invokes them, so a caller that changes data must dispatch the matching
        /// event itself.
        /// </summary>
        public event AssessmentUpdated OnAssessmentUpdated;
        public event AssessmentLocationUpdated OnAssessmentLocationUpdated;
        public event ChecklistItemUpdated OnChecklistItemUpdated;
        private readonly Data.IRensaZaDatabase _db;
        private readonly ITimeService _timeService;
        private readonly IApiDataService _apiDataService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IFileSystemService _fileSystemService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// GetAssessment and GetAssessmentByString read the localized name cache only when it holds
        /// at least one row. GetMultipleChoiceOptions reads the option-name cache through
        /// null-conditional access, so a null cache yields null option names.
        /// </summary>
        private IEnumerable<LocalChecklistName> _localAssessmentNames;
        private IEnumerable<LocalAssessmentLocationName> _localAssessmentLocationNames;
        private IEnumerable<LocalChecklistItemName> _localAssessmentItemNames;
        private IEnumerable<LocalChecklistItemDescription> _localAssessmentItemDescs;
        private IEnumerable<Models.Assessment.Assessment> _assessments;
        private IEnumerable<ChecklistItemDefinition> _assessmentItemDefinitions;
        private IEnumerable<ChecklistItemCorrectiveActionDefinition> _assessmentCorrectiveActionDefinitions;
        private IEnumerable<LocalMultipleChoiceName> _localMultipleChoiceNames;
        private IEnumerable<LocalChecklistItemDescription> _localChecklistItemDescs;
        private IEnumerable<LocalMultipleChoiceName> _localAssessmentMultipleChoiceNames;
        private IEnumerable<LocalChecklistItemCorrectiveActionDescription> _localCorrectiveActionDescs;
        private IEnumerable<LocalChecklistItemCorrectiveActionDescription> _localAssessmentCorrectiveActionDescs;
        /// <summary>
        /// Holds every alias dictionary row read from the database. _assessmentAliasDictionary is
        /// the first of these whose language code contains "en", and GetAlias reads only that one.
        /// </summary>
        private IEnumerable<AssessmentDictionary> _assessmentAliasDictionaries;
        private AssessmentDictionary _assessmentAliasDictionary;
        /// <summary>
        /// Read at construction and read again before every media upload, so changed credentials in
        /// settings apply to the next upload without rebuilding the service.
        /// </summary>
        private S3Credentials credentials;
        private string destinationBucketName;
        /// <summary>
        /// PullAssessments clears this flag before its revision check and gives up, returning
        /// false, if the flag is set when the check returns.
        /// </summary>
        public bool isUnauth;
        /// <summary>
        /// A constant true.
        /// </summary>
        private bool _useV3
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Re-reads the "GroupId" setting on every access and falls back to 0 when it is absent.
        /// </summary>
        public int _groupId
        {
            get
            {
                return _settingsService.GetInt("GroupId", 0);
            }
        }
        /// <summary>
        /// Re-reads the "LocationId" setting on every access, falling back to 0. The media upload
        /// uses it as one folder of the remote path.
        /// </summary>
        public int _locationId
        {
            get
            {
                return _settingsService.GetInt("LocationId", 0);
            }
        }
        /// <summary>
        /// Stores the dependencies, clears the cached definition fields and starts the alias
        /// dictionary build with a remote refresh. BuildAliasDictionary is async void, so the
        /// constructor returns once that method reaches its first await, and an exception after
        /// that point does not reach whoever built the service.
        /// </summary>
        public AssessmentService(
            IApiDataService apiDataService,
            AlnoVio.Core.Data.IRensaZaDatabase db,
            IFileSystemService fileSystemService,
            INotificationService notificationService,
            ITimeService timeService,
            ILocalizationService localizationService,
            ISettingsService settingsService
        )
        {
            _db = db;
            _timeService = timeService;
            _apiDataService = apiDataService;
            _fileSystemService = fileSystemService;
            _notificationService = notificationService;
            _localizationService = localizationService;
            _settingsService = settingsService;
            _assessments = null;
            _assessmentItemDefinitions = null;
            _assessmentCorrectiveActionDefinitions = null;
            _assessmentAliasDictionaries = null;
            _assessmentAliasDictionary = null;
            // When settings hold no credentials, the null-conditional chain on the next line
            // leaves destinationBucketName null.
            credentials = _settingsService.GetS3Credentials();
            // Strips the host suffix from the responses path to get the bucket name. For example,
            // "responses.s3.amazonaws.com" becomes "responses".
            destinationBucketName = credentials?.ResponsesPath?.Replace(".s3.amazonaws.com", "");
            // With refresh true, the stored dictionaries are deleted and rebuilt from the server,
            // or from the built-in default when the server gives nothing.
            BuildAliasDictionary(true);
        }

        /// <summary>
        /// The steps run in this order: a permission check, a read of the stored rows, a default
        /// written when none are stored, and, with refresh, a delete followed by a remote fetch and
        /// upsert. The final selection reads the list loaded at the start of this call, so rows
        /// written during this call only become visible to the next call that reloads them. With
        /// refresh false no await is reached, so the method finishes before returning to its
        /// caller.
        /// </summary>
        private async void BuildAliasDictionary(bool refresh = false)
        {
            /// Check to see if user has Assessment Permissions
            if (!_settingsService.GetBool("IsAssessmentUser", false))
            {
                // Returning here leaves _assessmentAliasDictionary as it was, so GetAlias keeps
                // returning the previous alias, or an empty string if none was ever selected.
                Logger.Info("Building Assessment Dictionary - Current User Configuration does not include Assessment Access...");
                return;
            }
            /// Load database assessment aliases
            try
            {
                _assessmentAliasDictionaries = _db.AssessmentAliasDictionary.GetAll();
            }
            catch (Exception ex)
            {
                // The failure is only logged, and the field keeps the list from an earlier call,
                // which is null on the first call.
                Logger.Error($"Issue encountered building Assessment Alias Dictionary: {ex}");
            }
            /// Set local dictionaries to null
            AssessmentDictionary defaultDict = null;
            /// If current assessment aliases are less than 1 or there is no en language code
            if (_assessmentAliasDictionaries.Count() < 1 || (_assessmentAliasDictionaries.Where(i => i.FullLanguageCode.ToLower().Contains("en")) == null))
            {
                // An empty stored list gets the built-in default dictionary so aliases resolve
                // before any server data arrives.
                Logger.Info("Assessment Alias Default Dictionary (en) not found - building a new one...");
                defaultDict = AssessmentDictionary.BuildDefaultAssessmentDictionary();
                _db.AssessmentAliasDictionary.Upsert(defaultDict);
            }
            /// New dictionary, check remote for new records
            if (refresh)
            {
                /// Delete existing records to start a fresh build
                _db.AssessmentAliasDictionary.DeleteAll();
                /// Grab remote dictionary aliases and overwrite the database records
                DataResult<AssessmentAlias> resultDict = null;
                // Any exception from the remote call is logged and leaves resultDict null, which
                // selects the built-in default below instead of failing the build.
                try
                {
                    resultDict = await _apiDataService.GetAssessmentDictionary();
                } catch(Exception ex)
                {
                    Logger.Info("Unable to pull remote assessment dictionary: " + ex.ToString());
                }
                if (resultDict == null)
                {
                    Logger.Info("Assessment Alias Default Dictionary (en) not found - building a new one...");
                    defaultDict = AssessmentDictionary.BuildDefaultAssessmentDictionary();
                }
                else
                {
                    // Builds the dictionary from the alias records the server returned in Data.
                    defaultDict = AssessmentDictionary.BuildRemoteDictionary(resultDict.Data);
                }
                // This upsert follows the DeleteAll above, so after a refresh the table holds only
                // the dictionary written here.
                _db.AssessmentAliasDictionary.Upsert(defaultDict);
            }
            // Picks the first row whose FullLanguageCode contains "en" in any letter case, so
            // codes such as "en-US" or "EN" match. When no row matches, the field becomes null and
            // GetAlias returns empty strings.
            _assessmentAliasDictionary = _assessmentAliasDictionaries.Where(i => i.FullLanguageCode.ToLower().Contains("en")).FirstOrDefault();
        }

        /// <summary>
        /// The null-conditional invoke makes a dispatch with no subscribers a no-op.
        /// </summary>
        public void DispatchAssessmentUpdated(int assessmentId)
        {
            OnAssessmentUpdated?.Invoke(assessmentId);
        }

        public void DispatchAssessmentLocationUpdated(int assessmentLocationId)
        {
            OnAssessmentLocationUpdated?.Invoke(assessmentLocationId);
        }

        public void DispatchChecklistItemUpdated(int checklistItemId)
        {
            OnChecklistItemUpdated?.Invoke(checklistItemId);
        }

        /// <summary>
        /// Decides whether stored definitions are stale. For each local assessment, it looks up the
        /// server revision with the same Occurrence and compares its MobileAssessment with the
        /// local AssessmentStringId. For example, a local assessment with string id "A" whose
        /// revision now reports "B" triggers an update. The first missing or differing revision
        /// stops the loop.
        /// </summary>
        public async Task<bool> IsAssessmentUpdateNeeded()
        {
            // The data locale is recomputed before anything else.
            _localizationService.RecomputeDataLocale();
            var needsUpdate = false;
            var assessments = _db.Assessments.GetAll();
            // With no stored assessments, the server is not asked and false is returned, so
            // PullAssessments then loads definitions only when forced.
            if (assessments.Any())
            {
                try
                {
                    var result = await _apiDataService.GetAssessmentRevisions();
                    foreach (var occurrence in assessments)
                    {
                        // A revision list with no entry for this occurrence counts as needing an
                        // update, just like a changed string id.
                        var data = result.Data.Where(x => x.Occurrence == occurrence.Occurrence).FirstOrDefault();
                        if (data == null || data.MobileAssessment != occurrence.AssessmentStringId)
                        {
                            Logger.Info("Revision Needed in Assessments Manifest");
                            needsUpdate = true;
                            break;
                        }
                    }
                }
                catch(Exception ex) 
                {
                    // Any failure, including a network error or a null result, reports that an
                    // update is needed, so a failed check leads to a full pull rather than to
                    // stale data.
                    Logger.Info("Error occurred while checking assessment revisions. " + ex.Message);
                    needsUpdate = true;
                }
            }
            return needsUpdate;
        }

        /// <summary>
        /// Returns true only when new definitions were fetched and stored. The revision check
        /// decides whether to fetch unless force is set. After a successful save, the "SyncNeeded"
        /// setting is cleared and the locale is recomputed. Every exception is logged and turned
        /// into false, so callers never see a throw from here.
        /// </summary>
        public async Task<bool> PullAssessments(bool force = false)
        {
            Logger.Info("Refreshing assessment definitions from server...");
            // Cleared before the check so a flag left from an earlier run does not block this one.
            isUnauth = false;
            try
            {
                var needsUpdate = await IsAssessmentUpdateNeeded();
                if (isUnauth)
                {
                    //Skip request, unauthorized.
                    Logger.Info("Access Unauthorized, unable to check assessments at this time...");
                    return false;
                }
                // Both a current revision set and a false force are needed to skip the download.
                if (!needsUpdate && !force)
                {
                    Logger.Info("Assessments are up to date, skipping update...");
                    return false;
                }
                var result = await _apiDataService.GetAssessments();
                // Save assessment key to settings
                if (result.Data[0].AssessmentStringId != null)
                {
                    _settingsService.AddOrUpdate("AssessmentDesignations", result.Data[0].AssessmentStringId, string.Empty);
                }
                // The private SaveAssessments overload deletes all stored definition data and
                // writes the new set in a single transaction.
                SaveAssessments(result.Data);
                _settingsService.AddOrUpdate("SyncNeeded", false);
                _localizationService.RecomputeDataLocale();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while pulling assessment definitions. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends every unsynced entry for the organization, one location at a time and one
        /// assessment per API call. Entries are marked synced only after every assessment of their
        /// location was sent. An error on one location stops the loop, so later locations wait for
        /// the next run. An unauthorized API error is rethrown to the caller. Returns true when at
        /// least one entry was pushed.
        /// </summary>
        public async Task<bool> PushAssessmentItems(string orgStringId)
        {
            var pushed = 0;
            var unPushedEnts = _db.GetAssessmentItemDataToSync(orgStringId); // Get Checklist Entries - checklistItemEntries
            // Groups entries by their OrganizationString. For example, entries for "L1", "L1" and
            // "L2" give two keys, with two entries and one entry.
            var LocationData = new Dictionary<string, List<ChecklistItemSyncData>>();
            foreach(var entry in unPushedEnts)
            {
                if (!LocationData.ContainsKey(entry.OrganizationString))
                {
                    LocationData.Add(entry.OrganizationString, new List<ChecklistItemSyncData>());
                }
                LocationData[entry.OrganizationString].Add(entry);
            }
            // One meta dictionary is reused for all calls, and its values are overwritten for each
            // assessment. The indexer adds the ModStart and ModEnd keys on first assignment.
            var meta = new Dictionary<string, string>();
            meta.Add("User", "");
            meta.Add("Organization", "");
            meta.Add("Period", "");
            meta.Add("StartTime", "");
            meta.Add("StopTime", "");
            foreach (string location in LocationData.Keys)
            {
                try
                {
                    var entries = LocationData[location];
                    //Grab all of the grouped assessments
                    var assessments = new Dictionary<string, Models.Assessment.Assessment>();
                    foreach (var entry in entries)
                    {
                        if (!assessments.ContainsKey(entry.AssessmentStringId))
                        {
                            assessments.Add(entry.AssessmentStringId, GetAssessmentByString(entry.AssessmentStringId));
                        }
                    }
                    foreach (var ass in assessments.Keys)
                    {
                        var thisEnts = entries.Where(e => e.AssessmentStringId == ass);
                        var nextAssessment = GetAssessmentByString(ass);
                        var locationStat = GetAssessmentLocation(location);
                        // The completion status row must exist, because its Completed property is
                        // read without a null check. A missing row throws, is caught below and
                        // stops the push at this location.
                        var completedStat = GetAssessmentCompletionStatus(ass, location);
                        var completed = completedStat.Completed;
                        meta["User"] = locationStat?.User;
                        meta["ModStart"] = completedStat.ModStart;
                        meta["ModEnd"] = completedStat.ModEnd;
                        meta["Organization"] = locationStat?.Organization;
                        // The period comes from the completion status and falls back to the
                        // assessment's own Occurrence.
                        meta["Period"] = (completedStat?.Occurrence ?? nextAssessment.Occurrence);
                        meta["StartTime"] = completedStat?.StartTime ?? "";
                        meta["StopTime"] = completedStat?.StopTime ?? "";
                        await _apiDataService.SaveAssessmentItems(assessments[ass], meta, thisEnts.ToList());
                    }
                    // Rows are re-read by distinct entry id and updated in the database, so the
                    // change does not depend on the sync data objects sent above. The sync time is
                    // the network time.
                    var itemEntryIds = entries.Select(e => e.ChecklistItemEntryId).Distinct().ToList();
                    var updEntries = _db.ChecklistItemEntries.Get(i => itemEntryIds.Contains(i.Id)).ToList();
                    foreach(var updEnt in updEntries)
                    {
                        updEnt.IsSynced = true;
                        updEnt.LastSyncedDateTime = _timeService.NetworkTime;
                    }
                    _db.ChecklistItemEntries.UpsertAll(updEntries, true);
                    // Counts sync data entries, not distinct entry ids.
                    pushed += entries.Count;
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed while pushing assessment data: " + ex.Message);
                    // Only an ApiException with status 401 leaves this method. Any other error is
                    // logged and ends the loop, and the count so far is still returned.
                    if (ex is ApiException)
                    {
                        if ((ex as ApiException).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw ex;
                        }
                    }
                    break;
                }
            }
            Logger.Info($"Pushed {pushed} item(s)");
            return pushed > 0;
        }

        /// <summary>
        /// Saves the assignment's locations, replacing all stored locations, employees and employee
        /// links. An empty id, a null result or any exception returns false and leaves the stored
        /// rows untouched.
        /// </summary>
        public async Task<bool> PullAssessmentLocations(string mobileAssessmentIdString)
        {
            if (string.IsNullOrEmpty(mobileAssessmentIdString))
            {
                Logger.Info("AssignmentId is null/invalid, skipping API request");
                return false;
            }
            Logger.Info("Refreshing assessment locations from server...");
            try
            {
                var result = await _apiDataService.GetAssignment(mobileAssessmentIdString);
                if (result != null)
                {
                    SaveAssessmentLocations(result.Data, mobileAssessmentIdString);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while pulling assessment locations. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Replaces every stored location status with the server's list for this assessment. A null
        /// assessment, a null result or any exception returns false and changes nothing.
        /// </summary>
        public async Task<bool> PullStoreStatus(Models.Assessment.Assessment assessment)
        {
            if (assessment == null)
            {
                Logger.Info("Assessment is null, skipping API request...");
                return false;
            }
            Logger.Info("Checking Remote Store Status...");
            try
            {
                var result = await _apiDataService.GetStoreStatus(assessment);
                if (result != null)
                {
                    SaveStoreStatus(result.Data);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Info($"Error ocurred while pulling Store Status: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Selects assessment items whose media is not yet synced and that have a PhotoPath or an
        /// AddPhoto, then uploads them one after another. A failure on one item is logged and the
        /// loop goes on with the next.
        /// </summary>
        public async Task UploadUnsynchronizedMedia()
        {
            var unsynchronizedMedia =
                     _db.ChecklistItems.Get(i => i.IsAssessment && !i.IsMediaSynced && (i.PhotoPath != null || i.AddPhoto != null)).ToList(); //Get media files from checklistItems
            foreach (var item in unsynchronizedMedia)
            {
                try
                {
                    await UploadAssessmentMedia(item);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed while uploading media item " + item.Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool. It uploads the item's photo under a path built from date,
        /// location, assessment and organization, renames the local file after the returned media
        /// id, and stores that id in both the item and its latest entry. The entry is marked
        /// unsynced so the next push sends it. The early returns inside the try leave everything
        /// unchanged, so the item is selected again on the next run.
        /// </summary>
        private Task UploadAssessmentMedia(ChecklistItem item)
        {
            return Task.Run(async () =>
            {
                ///Update S3 credentials
                credentials = _settingsService.GetS3Credentials();
                destinationBucketName = credentials?.ResponsesPath?.Replace(".s3.amazonaws.com", "");

                var lastEntry = GetLastAssessmentEntry(item.Id);
                var assessment = GetAssessmentByString(item.AssessmentStringId);
                // An item with no saved entry is skipped without an exception, and it stays
                // unsynced.
                if (lastEntry == null)
                {
                    Logger.Error($"Unable to upload media for asessment item id: {item.Id}. Assessment entry is null!");
                    return;
                }
                // PhotoPath takes precedence, and AddPhoto is used only when PhotoPath is null.
                var photoPath = item.PhotoPath ?? item.AddPhoto;
                if (string.IsNullOrEmpty(photoPath))
                {
                    // This throw sits outside the try below, so it leaves the task and is logged
                    // by the loop in UploadUnsynchronizedMedia.
                    throw new ArgumentException("A non-empty file path must be provided", nameof(photoPath));
                }
                var shouldInsert = false;
                string mediaId = null;
                try 
                {
                    if (assessment == null)
                    {
                        Logger.Error($"Unable to upload media for assessment item id: {item.Id}. Assessment definition is null!");
                        return;
                    }
                    // This marker is the N/A value SetValue stores. Because nothing is updated on
                    // this path, the item keeps IsMediaSynced false.
                    if (photoPath == "USERSELECTEDNA")
                    {
                        Logger.Info("UserselectedNA inserted, skipping upload");
                        return;
                    }
                    var deviceTime = _timeService.NetworkTime;
                    // The pattern gives eight date digits, a hyphen and six time digits, used in
                    // the remote file name.
                    var dateTimeId = $"{deviceTime:yyyyMMdd-HHmmss}";                                              //Define file name timestamp                                                                                   
                    var photoPathWOFilename = Path.GetDirectoryName(photoPath);                                    //Define filname path
                    var dateDirectory = $"{deviceTime:yyyy/MM/dd}";                                                //Create date directory
                    // The remote file name is the organization, then the timestamp, then an "_o"
                    // suffix, joined by underscores.
                    var photoFilePath = item.Organization.ToString() + "_" + dateTimeId + "_o";                    //Define photoFilePath //L12_20190214-140236_o
                    // Path.Combine joins the parts with the platform's directory separator: date
                    // folders, then the location setting, the assessment id and the file name.
                    var photoPathWDate = System.IO.Path.Combine(dateDirectory, _locationId.ToString(), assessment.AssessmentStringId.ToString(), photoFilePath);  // Create photoPathWDate (with date) //2019/02/14/12/37/L12_20190214-140236_o
                    // A null bucket name makes Path.Combine throw ArgumentNullException. The catch
                    // below logs it, and shouldInsert stays false.
                    var destinationPath = System.IO.Path.Combine(destinationBucketName, photoPathWDate);            // Create destination path

                    var serverUrl = "https://media.example/" + ApiV3Routes.ImageUpload;
                    var uploadPath = serverUrl + destinationPath;                                                  // Create upload path for media upload to S3
                    // The metadata call is made before the returned id is checked for null.
                    mediaId = await _apiDataService.UploadMediaFile(photoPath, uploadPath, false);                 // Upload to S3 (returns resulting url on S3)
                    await _apiDataService.DelayedMediaUploadMeta(assessment.AssessmentStringId.ToString(), assessment.Occurrence, item.Organization, item.CategoryId, item.QuestionStringId, destinationPath, false);
                    // Without a media id there is nothing to record, so the item keeps its old
                    // values and is retried on a later run.
                    if (mediaId == null)
                    {
                        Logger.Error($"Unable to upload media file. There was an error fetching the unique identifier for the entry raw value for photo path: {photoPath}.");
                        return;
                    }
                    // The local file is renamed to the last path segment of the returned media id.
                    var filename = System.IO.Path.GetFileName(mediaId);
                    var renamedPhotoPath = await _fileSystemService.RenameFile(photoPath, filename, true);
                    if (renamedPhotoPath == null)
                    {
                        Logger.Error($"Unable to upload media file. There was an error renaming the uploaded file for photo path: {photoPath}.");
                        return;
                    }
                    // Removes the server URL prefix, so the stored value is the path relative to
                    // the upload server.
                    mediaId = mediaId.Replace(serverUrl, "");
                    var newPhotoPath = Path.Combine(photoPathWOFilename, renamedPhotoPath);

                    // The renamed file keeps its original directory. For non-photo items, the
                    // assignments below replace PhotoPath with the media id.
                    item.PhotoPath = newPhotoPath;
                    lastEntry.PhotoPath = newPhotoPath;
                    shouldInsert = true;
                    
                }
                catch (Exception ex)
                {
                    Logger.Error($"Unable to process media file: {item.PhotoPath} for item id: {item.Id}: Message: {ex.Message} Stack Trace:{ex.StackTrace}");
                }

                // This block also runs after a caught exception. It changes only the in-memory
                // objects, and they are persisted only when shouldInsert was set.
                if (item.Type == AssessmentItemType.Photo)
                {
                    item.RawValue = mediaId;
                    item.IsMediaSynced = true;
                    lastEntry.RawValue = mediaId;
                    // Resetting IsSynced makes PushAssessmentItems send the entry again with the
                    // media id in it.
                    lastEntry.IsSynced = false;
                    lastEntry.IsMediaSynced = true;
                }
                else
                {
                    item.PhotoPath = mediaId;
                    item.AddPhoto = mediaId;
                    item.IsMediaSynced = true;
                    lastEntry.PhotoPath = mediaId;
                    lastEntry.AddPhoto = mediaId;
                    lastEntry.IsSynced = false;
                    lastEntry.IsMediaSynced = true;
                }
                // True only when upload, rename and path rewrite all finished, so a partial
                // failure is never written to the database.
                if (shouldInsert)
                {
                    item.IsAssessment = true;
                    _db.ChecklistItems.Upsert(item);
                    _db.ChecklistItemEntries.Upsert(lastEntry);
                }
            });
        }

        /// <summary>
        /// Always stores a new entry built from the item and the value. When the entry is not dated
        /// before today, it also copies the answer back onto the item row, marks the item completed
        /// and recomputes the location's progress. The returned entry is the one upserted.
        /// </summary>
        public Models.ChecklistItemEntry SetValue(Models.ChecklistItem assessmentItem, Models.IChecklistValue value, string orgString, DateTime? completedOn = null, bool isSynced = false, bool isMediaSynced = false, string modStart = null)
        {
            if (assessmentItem == null)
            {
                throw new ArgumentNullException(nameof(assessmentItem));
            }

            // The value must not be null, because its DisplayValue is read here.
            Logger.Info($"Saving {assessmentItem.Name}: {value.DisplayValue}");

            var entryDateTime = completedOn ?? _timeService.NetworkTime;
            var deviceTime = _timeService.NetworkTime;
            var utcTime = deviceTime.ToUniversalTime();

            // A null completedOn makes this lifted comparison false, so an entry recorded now
            // always counts as current. A completedOn before local midnight today, for example
            // yesterday afternoon, gives true, and the item row and progress are left as they
            // were.
            var tooOld = completedOn < DateTime.Today;
            var entry = new Models.ChecklistItemEntry(
                assessmentItem.Id,
                entryDateTime,
                utcTime,
                value,
                isSynced,
                isMediaSynced,
                true, // Mark assessment entries as assessments
                assessmentItem.CategoryId,
                assessmentItem.QuestionStringId,
                orgString,
                assessmentItem.AssessmentStringId,
                assessmentItem.Type.ToString().ToUpper()
                );
            entry.AssessmentId = assessmentItem.AssessmentId;
            entry.AssessmentStringId = assessmentItem.AssessmentStringId;
            entry.ExternalAssessmentItemId = assessmentItem.ExternalId;
            entry.VersionId = assessmentItem.VersionId;
            entry.RawValue = value?.SerializedValue;

            if (!tooOld)
            {
                // Update the originating assessment item row to keep them in sync
                assessmentItem.IsCompleted = true;
                assessmentItem.CompletedDateTime = entryDateTime;
                assessmentItem.IsInSpec = entry.IsInSpec;
                assessmentItem.Value = entry.Value;
                assessmentItem.RawValue = entry.RawValue;
                assessmentItem.PhotoPath = entry.PhotoPath;
                assessmentItem.AddPhoto = entry.AddPhoto;
                assessmentItem.AddText = entry.AddText;
                assessmentItem.IsMediaSynced = entry.IsMediaSynced;

                // Temp
                var raw = CheckTempNA(value.SerializedValue) ? "USERSELECTEDNA" : entry.RawValue;
                if (raw == "USERSELECTEDNA")
                {
                    assessmentItem.IsInputNA = true;
                }
                else
                {
                    assessmentItem.IsInputNA = false;
                }
                assessmentItem.RawValue = (raw);
                entry.RawValue = raw;
            }

            // The entry is saved in every case, including back-dated entries.
            _db.ChecklistItemEntries.Upsert(entry);

            if (!tooOld)
            {
                assessmentItem.IsAssessment = true;
                _db.ChecklistItems.Upsert(assessmentItem);
                UpdateAssessmentProgress(assessmentItem.AssessmentStringId, orgString, entryDateTime, modStart);
            }
            return entry;
        }

        /// <summary>
        /// Returns true only for the three exact serialized values listed. Any other string,
        /// including null, gives false.
        /// </summary>
        private bool CheckTempNA(string temp)
        {
            var na = false;
            if (temp == "USERSELECTEDNA" || temp == "867530.9" || temp == "481943.8")
            {
                na = true;
            }
            return na;
        }

        /// <summary>
        /// Recomputes the completion status for one assessment at one organization inside a
        /// transaction. The assessment, its completion status row and its items must all exist;
        /// otherwise a warning is logged and nothing changes. With isFinal, the given time is
        /// recorded as the completion and stop time, and the required item count and the definition
        /// sync flag are cleared.
        /// </summary>
        public void UpdateAssessmentProgress(string assessmentStringId, string orgString, DateTime time, string modStart = null, string modEnd = null, bool isFinal = false)
        {
            _db.RunInTransaction(() =>
            {
                var assessment = _db.Assessments.Get(i => i.AssessmentStringId == assessmentStringId).FirstOrDefault();
                var completionStatus = _db.AssessmentCompletionStatus.Get(i => (i.AssessmentStringId == assessmentStringId && i.OrganizationString == orgString)).FirstOrDefault();
                var assessmentItems = _db.ChecklistItems.Get(i => i.AssessmentStringId == assessmentStringId && i.Organization == orgString).ToList();
                if (assessment == null || completionStatus == null || assessmentItems == null)
                {
                    Logger.Warn("Attempting to update progress for assessment " + assessmentStringId + " failed. Assessment/Completion/Question stack returned from database was null.");
                    return;
                }

                if (!completionStatus.IsStarted)
                {
                    // Set only on the first update, so later answers keep the original start time.
                    // It uses local DateTime.Now, not the network time passed in.
                    completionStatus.StartTime = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffff'Z'");
                    completionStatus.IsStarted = true;
                }
                // Truncates toward zero. For example, 7 of 9 completed gives 77.7, stored as 77.
                // An organization with no items reports 100.
                completionStatus.PercentComplete = assessmentItems.Any() ? ((int)((double)assessmentItems.Count(item => item.IsCompleted) / assessmentItems.Count * 100)) : 100;
                Logger.Info($" - {assessment.Name} is {completionStatus.PercentComplete} percent complete");

                if (isFinal)
                {
                    completionStatus.Completed = time;
                    completionStatus.AssessmentName = assessment.Name;
                    completionStatus.Occurrence = assessment.Occurrence;
                    completionStatus.StopTime = time.ToString("yyyy-MM-dd'T'HH:mm:ss.ffff'Z'") ?? DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffff'Z'");
                    completionStatus.RequiredItemsComplete = 0;
                    completionStatus.IsDefinitionSync = false;
                    Logger.Info("Assessment marked completed for location " + orgString);
                }
                // A null modStart or modEnd keeps the value already stored, so callers pass only
                // the bounds they want to change.
                if (modStart != null)
                {
                    completionStatus.ModStart = modStart;
                }
                if (modEnd != null)
                {
                    completionStatus.ModEnd = modEnd;
                }
                _db.AssessmentCompletionStatus.Upsert(completionStatus);
            });
        }

        /// <summary>
        /// Changes only the note on an existing entry. The item row and the sync flags are not
        /// touched.
        /// </summary>
        public void UpdateNoteOnQuestionEntry(ChecklistItemEntry checklistEntry, IChecklistValue checklistValue)
        {
            checklistEntry.AddText = checklistValue.AddTextBlob;
            _db.ChecklistItemEntries.Upsert(checklistEntry);
        }

        /// <summary>
        /// Sets the attached photo id and local path on an existing entry. The media upload later
        /// picks up the item's own paths, not these.
        /// </summary>
        public void UpdatePhotoOnQuestionEntry(ChecklistItemEntry checklistEntry, IChecklistValue checklistValue, string photoPath)
        {
            checklistEntry.AddPhoto = checklistValue.AddPhotoId;
            checklistEntry.PhotoPath = photoPath;
            _db.ChecklistItemEntries.Upsert(checklistEntry);
        }

        /// <summary>
        /// Attaches the corrective action data to the item's latest entry and returns the Upsert
        /// result. Returns 0 without writing when neither an action object nor an id string is
        /// given, or when the item has no entry yet. Passing only ids leaves both selected action
        /// id fields null.
        /// </summary>
        public int SetCorrectiveAction(ChecklistItem assessmentItem, ChecklistItemCorrectiveAction correctiveAction = null, string correctiveActionIds = null, string correctiveText = null, bool CorrectedOnLocation = false)
        {
            if (assessmentItem == null)
            {
                throw new ArgumentNullException(nameof(assessmentItem));
            }
            if (correctiveAction == null && string.IsNullOrEmpty(correctiveActionIds))
            {
                return 0;
            }
            // The action is attached to the latest saved entry for the item, so an answer has to
            // be saved first.
            var entry = GetLastAssessmentEntry(assessmentItem.Id);
            if (entry == null)
            {
                Logger.Warn("Corrective action could not be saved for " + assessmentItem.Name + ": There is no checklist item entry saved!");
                return 0;
            }
            if (correctiveAction != null)
            {
                Logger.Info("Saving corrective action for " + assessmentItem.Name + ".  Selected response ID: " + correctiveAction.ExternalId);
            }
            else
            {
                Logger.Info("Saving corrective action for " + assessmentItem.Name + ".");
            }
            entry.SelectedCorrectiveActionId = correctiveAction?.Id;
            entry.SelectedCorrectiveActionExternalId = correctiveAction?.ExternalId;
            entry.SelectedCommonIssuesEntry = correctiveActionIds;
            entry.CorrectiveActionResponse = correctiveText;
            entry.CorrectiveComment = assessmentItem.CorrectiveComment;
            entry.CorrectedOnLocation = CorrectedOnLocation;
            return _db.ChecklistItemEntries.Upsert(entry);
        }

        /// <summary>
        /// The pull is started without awaiting, so this returns before the locations are stored,
        /// and its true or false result is not observed.
        /// </summary>
        public void CreateLocations(string mobileAssessmentIdString)
        {
            Logger.Info("Creating Locations for " + mobileAssessmentIdString);
            PullAssessmentLocations(mobileAssessmentIdString);
        }

        /// <summary>
        /// Writes each visible definition that has no stored assessment with the same string id.
        /// Existing ones are topped up with missing items by AssessmentInstanceExists. Returns true
        /// in every path.
        /// </summary>
        public bool CreateAssessments(DateTime? date = null)
        {
            var now = date ?? _timeService.NetworkTime;
            var assessments = GetAssessments();
            Logger.Info($"Creating assessments for {assessments.Count} definitions...");
            foreach (var assessment in assessments)
            {
                if (!AssessmentInstanceExists(now, assessment))
                {
                    Logger.Info($"Creating '{assessment.Name}' assessment for ID - {assessment.Id} ({assessment.Categories.Count} Categories)...");
                    CreateAssessment(assessment);
                }
            }
            return true;
        }
        /// <summary>
        /// The assessment is written first, and its Id and string id are then copied into each
        /// category and question before those are written. Questions also take the category's
        /// CategoryId and the assessment's Occurrence.
        /// </summary>
        private void CreateAssessment(Models.Assessment.Assessment assessment)
        {
            _db.Assessments.Upsert(assessment);
            foreach (var category in assessment.Categories)
            {
                //Elevate ID to local Id
                category.AssessmentId = assessment.Id;
                category.AssessmentStringId = assessment.AssessmentStringId;
                _db.AssessmentCategories.Upsert(category);
                foreach (var question in category.Questions)
                {
                    //Elevate ID to local Id
                    question.AssessmentId = assessment.Id;
                    question.AssessmentStringId = assessment.AssessmentStringId;
                    question.CategoryId = category.CategoryId;
                    question.Occurrence = assessment.Occurrence;
                    _db.ChecklistItemDefinitions.Upsert(question);
                }
            }
        }
        /// <summary>
        /// The assessment must be stored, because its Name is read without a null check. A new
        /// completion status object is upserted on every call. Missing items are added only when
        /// the template and stored counts differ. For example, 10 definitions and 8 stored items
        /// write the 2 whose QuestionStringId is absent. Equal counts write nothing, even if the
        /// question ids differ.
        /// </summary>
        public void CreateAssessmentItemsByLocation(string orgString, string assessmentStringId)
        {
            // Get the basic assessment definitions by id
            var assessment = _db.Assessments.Get(i => i.AssessmentStringId == assessmentStringId).FirstOrDefault();

            // Create/save a fresh completion status container
            var completionStatus = new AssessmentCompletionStatus();
            completionStatus.AssessmentName = assessment.Name;
            completionStatus.AssessmentStringId = assessmentStringId;
            completionStatus.OrganizationString = orgString;
            completionStatus.Occurrence = assessment.Occurrence;
            _db.AssessmentCompletionStatus.Upsert(completionStatus);

            // Attempt to load the location's items.
            var definitionItems = _db.ChecklistItemDefinitions.Get(i => i.AssessmentStringId == assessmentStringId);
            var templateItems = new List<ChecklistItem>();
            foreach(var dc in definitionItems)
            {
                templateItems.Add(dc.CreateChecklistItemInstance());
            }
            var storedItems = _db.ChecklistItems.Get(i => i.AssessmentStringId == assessmentStringId && i.Organization == orgString);
            Logger.Info("Template questions: (" + templateItems.Count().ToString() + ") Location Questions: (" + storedItems.Count().ToString() + ") For Assessment (" + assessmentStringId + ")");
            if (templateItems.Count() != storedItems.Count())
            {
                Logger.Info("Building a fresh copy for location (" + orgString + ")");
                // Existing rows for the location are not removed; only questions missing there are written.
                foreach (var item in templateItems)
                {
                    if (storedItems.Any(s => s.QuestionStringId == item.QuestionStringId))
                    {
                        continue;
                    }
                    item.Organization = orgString;
                    // Links the new item to the Id of the completion status upserted above.
                    item.AssessmentCompletionStatusId = completionStatus.Id;
                    item.IsCompleted = false;
                    item.InitValue();
                    item.IsAssessment = true;
                    _db.ChecklistItems.Upsert(item);
                }
                // Confirm items
                storedItems = _db.ChecklistItems.Get(i => i.IsAssessment && i.AssessmentStringId == assessmentStringId && i.Organization == orgString);
                Logger.Info(" Location Questions: (" + storedItems.Count().ToString() + ") For Assessment (" + assessmentStringId + ")");
                return;
            }
            Logger.Info("Assessment Questions for location (" + orgString + ") are correct");
        }

        /// <summary>
        /// Stamps an incomplete assessment with the network time. An assessment that is already
        /// completed is left unchanged, and a null argument throws.
        /// </summary>
        public void SetCompleted(Models.Assessment.Assessment assessment)
        {
            if (assessment == null)
            {
                throw new ArgumentNullException(nameof(assessment));
            }
            if (assessment.IsCompleted)
            {
                return;
            }

            Logger.Info($"Forcing assessment completion (ID={assessment.Id} Name={assessment.Name})");
            assessment.CompletedDateTime = _timeService.NetworkTime;
            _db.Assessments.Upsert(assessment);
        }

        /// <summary>
        /// Increments the item's retry counter and saves it, forcing IsAssessment true as every
        /// item write here does.
        /// </summary>
        public void BumpRetryCount(Models.ChecklistItem assessmentItem)
        {
            assessmentItem.RetryCount++;
            assessmentItem.IsAssessment = true;
            _db.ChecklistItems.Upsert(assessmentItem);
        }

        /// <summary>
        /// In one transaction, this removes all stored definition data, writes the new definitions
        /// and flags every completion status with IsDefinitionSync. Completion statuses, checklist
        /// items and entries survive, so answers already recorded are kept across a definition
        /// refresh.
        /// </summary>
        private void SaveAssessments(IList<Models.Assessment.Assessment> definitions)
        {
            _db.RunInTransaction(() =>
            {
                DeleteAssessments();
                Logger.Info($"Saving {definitions.Count()} Assessment records...");
                foreach (var definition in definitions)
                {
                    SaveAssessment(definition);
                }

                var assessmentStat = _db.AssessmentCompletionStatus.GetAll();
                if (assessmentStat != null)
                {
                    foreach (var stat in assessmentStat.ToList())
                    {
                        stat.IsDefinitionSync = true;
                        _db.AssessmentCompletionStatus.Upsert(stat);
                    }
                }
            });
        }

        /// <summary>
        /// Writes the assessment, then its categories, then each question stamped with the
        /// assessment's string id and Id, along with its corrective actions. The nested loops skip
        /// a null question list, but a null category list only logs and writes the assessment
        /// alone.
        /// </summary>
        public void SaveAssessment(Models.Assessment.Assessment newDefinition)
        {
                _db.Assessments.Upsert(newDefinition);
                if (newDefinition.Categories != null)
                {
                    foreach (var category in newDefinition.Categories)
                    {
                        _db.AssessmentCategories.Upsert(category);
                        if (category.Questions != null)
                        {
                            foreach (var question in category.Questions)
                            {
                                question.AssessmentStringId = newDefinition.AssessmentStringId;
                                question.ChecklistDefinitionId = newDefinition.Id;
                                SaveNewAssessmentItemDefinition(question);
                            }
                        }
                    }
                } else
                {
                    Logger.Info("Something went wrong with Assessment Category expansion - Assessment is empty");
                }
        }

        /// <summary>
        /// Unlike the private overload, this one deletes nothing first; it upserts the given
        /// definitions over the stored ones. The hash is saved under "AssessmentsHash" after the
        /// transaction and the locale recompute.
        /// </summary>
        public void SaveAssessments(IList<Models.Assessment.Assessment> definitions, string hash)
        {
            _db.RunInTransaction(() =>
            {
                for (int i = 0; i < definitions.Count(); i++)
                {
                    SaveAssessment(definitions[i]);
                }
            });
            _localizationService.RecomputeDataLocale();
            _settingsService.AddOrUpdate("AssessmentsHash", hash, string.Empty);
        }

        /// <summary>
        /// Empties the alias dictionary, assessment, location, employee, employee-link and category
        /// tables. Among item definitions, it deletes only those flagged IsAssessment, one id at a
        /// time, so other checklist definitions stay. Each count is logged.
        /// </summary>
        public void DeleteAssessments()
        {
            int delDict = _db.AssessmentAliasDictionary.DeleteAll();
            Logger.Info($"[ Deleting ({delDict}) Alias Dictionaries ]");
            int delAs = _db.Assessments.DeleteAll();
            Logger.Info($"[ Deleting ({delAs}) Assessments ]");
            int delAsLoc = _db.AssessmentLocations.DeleteAll();
            Logger.Info($"[ Deleting ({delAsLoc}) Assessment Locations ]");
            int delEmp = _db.AssessmentEmployees.DeleteAll();
            Logger.Info($"[ Deleting ({delEmp}) Assessment Employees ]");
            int delEmpLoc = _db.EmployeeLocations.DeleteAll();
            Logger.Info($"[ Deleting ({delEmpLoc}) Employee Locations ]");
            int delAsCat = _db.AssessmentCategories.DeleteAll();
            Logger.Info($"[ Deleting ({delAsCat}) Assessment Categories ]");
            var delAsQues = _db.ChecklistItemDefinitions.Get(i => i.IsAssessment == true);
            Logger.Info($"[ Deleting ({delAsQues.Count()}) Assessment Item Definitions ]");
            foreach (var item in delAsQues)
            {
                _db.ChecklistItemDefinitions.Delete(item.Id);
            }
        }

        /// <summary>
        /// Replaces all locations, employees and employee links in one transaction. Each new
        /// location is stamped with the assignment id so GetAssessmentLocations can find it by that
        /// id.
        /// </summary>
        public void SaveAssessmentLocations(IList<AssessmentLocation> newLocations, string mobileAssessmentString)
        {
            _db.RunInTransaction(() =>
            {
                _db.AssessmentLocations.DeleteAll();
                _db.AssessmentEmployees.DeleteAll();
                _db.EmployeeLocations.DeleteAll();
                for (int i = 0; i < newLocations.Count(); i++)
                {
                    newLocations[i].MobileAssessmentString = mobileAssessmentString;
                    SaveAssessmentLocation(newLocations[i]);
                }
            });
        }

        /// <summary>
        /// Replaces all stored location statuses with the given list in one transaction.
        /// </summary>
        public void SaveStoreStatus(IList<AssessmentLocationStatus> newStatuses)
        {
            _db.RunInTransaction(() =>
            {
                _db.AssessmentLocationStatus.DeleteAll();
                for (int i = 0; i < newStatuses.Count(); i++)
                {
                    SaveAssessmentLocationStatus(newStatuses[i]);
                }
            });
        }
        public void SaveAssessmentLocationStatus(AssessmentLocationStatus newStatus)
        {
            _db.AssessmentLocationStatus.Upsert(newStatus);
        }
        /// <summary>
        /// After each employee is written, the stored row is read back by UserStringId so the link
        /// row uses that row's Id together with this location's Id. The employee list must not be
        /// null.
        /// </summary>
        public void SaveAssessmentLocation(AssessmentLocation newLocation)
        {
            _db.AssessmentLocations.Upsert(newLocation);
            foreach (var emp in newLocation.Employees)
            {
                if (_db.AssessmentEmployees.Get(i => i.UserStringId == emp.UserStringId) != null)
                {
                    _db.AssessmentEmployees.Upsert(emp);
                }

                var gotemp = _db.AssessmentEmployees.Get(i => i.UserStringId == emp.UserStringId).FirstOrDefault();
                var empLoc = new EmployeeLocation {OrganizationId = newLocation.Id, UserId = gotemp.Id };
                _db.EmployeeLocations.Upsert(empLoc);
            }
        }

        /// <summary>
        /// A null CorrectiveActions list is treated as empty. The definition is upserted first so
        /// its Id can be stamped on each action.
        /// </summary>
        private void SaveNewAssessmentItemDefinition(ChecklistItemDefinition itemDefinition)
        {
            _db.ChecklistItemDefinitions.Upsert(itemDefinition);
            foreach (var correctiveAction in itemDefinition.CorrectiveActions ?? new ChecklistItemCorrectiveActionDefinition[] { })
            {
                SaveNewCorrectiveAction(itemDefinition.Id, correctiveAction);
            }
        }

        /// <summary>
        /// Flags the action as an assessment action and ties it to the given definition Id.
        /// </summary>
        private void SaveNewCorrectiveAction(int itemDefinitionId, ChecklistItemCorrectiveActionDefinition correctiveAction)
        {
            correctiveAction.ChecklistItemDefinitionId = itemDefinitionId;
            correctiveAction.IsAssessment = true;
            _db.CorrectiveActionDefinitions.Upsert(correctiveAction);
        }

        /// <summary>
        /// Returns the first status for this assessment and organization, or null.
        /// </summary>
        public AssessmentCompletionStatus GetAssessmentCompletionStatus(string assessmentStringId, string orgString)
        {
            var compStatus = _db.AssessmentCompletionStatus.Get(x => x.AssessmentStringId == assessmentStringId && x.OrganizationString == orgString).FirstOrDefault();
            return compStatus;
        }

        public AssessmentLocationStatus GetAssessmentLocationStatus(string assessmentStringId, string orgString)
        {
            var locStatus = _db.AssessmentLocationStatus.Get(x => x.AssessmentStringId == assessmentStringId && x.Organization == orgString).FirstOrDefault();
            return locStatus;
        }

        /// <summary>
        /// Returns true whenever any stored assessment has this string id. In that case, for each
        /// stored category whose item count differs from its question count, it adds items for the
        /// questions whose Id no item uses as DefinitionId. Each new item is upserted before
        /// InitValue runs on it.
        /// </summary>
        private bool AssessmentInstanceExists(DateTime dateTime, Models.Assessment.Assessment definition)
        {
            var existingInstances = _db.Assessments.Get(i => i.AssessmentStringId == definition.AssessmentStringId);

            if (existingInstances != null && existingInstances.Any())
            {
                Logger.Info($"'{definition.Name}' already created. Confirming assessment item counts...");
                foreach (var instance in existingInstances)
                {
                    var categories = GetAssessmentCategories(instance.AssessmentStringId);
                    if (categories == null)
                    {
                        Logger.Info("Categories are empty, skipping instance check for Assessment " + instance.Name);
                        continue;
                    }
                    Logger.Info("Assessment Check - " + instance.Name);
                    foreach (var category in categories)
                    {
                        var existingItems = GetAssessmentItemsByCategory(definition.AssessmentStringId, category.CategoryId);
                        if (existingItems.Count() != category.Questions.Count())
                        {
                            Logger.Warn($"'{definition.Name}' should have {category.Questions.Count()} (Currently: {existingItems.Count()})");
                            //Possibly a new question or two was added to the definition post generation.
                            foreach (var item in category.Questions)
                            {
                                if (!existingItems.Any(x => x.DefinitionId == item.Id))
                                {
                                    var newItem = item.CreateChecklistItemInstance();
                                    newItem.IsAssessment = true;
                                    _db.ChecklistItems.Upsert(newItem);
                                    newItem.InitValue();
                                }
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true when unsynced entries exist for the assessment. With requiredItemsOnly
        /// false, any unsynced entry is enough. Otherwise an entry counts only when its
        /// ChecklistItemId joins to an item marked Required. For example, two unsynced entries,
        /// neither on a required item, give true only when requiredItemsOnly is false.
        /// </summary>
        public bool IsAssessmentSyncNeeded(string assessmentStringId, bool requiredItemsOnly = true)
        {
            var unSyncedEntries = _db.ChecklistItemEntries.Get(e => e.AssessmentStringId == assessmentStringId && !e.IsSynced);
            if (!requiredItemsOnly && unSyncedEntries != null && unSyncedEntries.Any())
            {
                return true;
            }
            var requiredItems = _db.ChecklistItems.Get(i => i.AssessmentStringId == assessmentStringId && i.Required);
            var unsyncedRequiredItems = unSyncedEntries?.Join(requiredItems, u => u.ChecklistItemId, r => r.Id, (u, r) => u);
            return unsyncedRequiredItems == null ? false : unsyncedRequiredItems.Any();
        }

        /// <summary>
        /// Returns false when item or organization is null. The image match uses the item's own
        /// Organization; the organization argument is only null-checked.
        /// </summary>
        public bool HasCorrectiveImages(ChecklistItem item, string organization, string assessment)
        {
            if (item == null || organization == null)
            {
                return false;
            }
            var images = _db.CorrectiveImages.Get(i => i.AssessmentId == assessment && i.QuestionStringId == item.QuestionStringId && i.Location == item.Organization).ToList();
            if (images?.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns non-hidden assessments, skipping any null row, after recomputing the data
        /// locale.
        /// </summary>
        public IList<Models.Assessment.Assessment> GetAssessments()
        {
            _localizationService.RecomputeDataLocale();

            var now = _timeService.NetworkTime;
            var day = now.DayOfWeek;
            var list = _db.Assessments.Get(i => !(i.IsHidden)).ToList();
            IList<Models.Assessment.Assessment> assessments = new List<Models.Assessment.Assessment>();
            foreach (var assessment in list)
            {
                if (assessment != null)
                assessments.Add(assessment);
            }
            return assessments;
        }

        /// <summary>
        /// Returns the assessment's stored categories with their questions and each question's
        /// corrective actions attached, or an empty list. Questions are matched by the assessment
        /// row's Id, so that row must exist whenever categories do.
        /// </summary>
        public IList<Models.Assessment.AssessmentCategory> GetAssessmentCategories(string assessmentStringId)
        {
            var categories = new List<AssessmentCategory>();
            var assessment = _db.Assessments.Get(i => i.AssessmentStringId == assessmentStringId).FirstOrDefault();
            var localCategories = _db.AssessmentCategories.Get(i => i.AssessmentStringId == assessmentStringId);
            if (localCategories.Any())
            {
                foreach (var definition in localCategories)
                {
                    definition.Questions = _db.ChecklistItemDefinitions.Get(d => d.ChecklistDefinitionId == assessment.Id && d.CategoryId == definition.CategoryId).ToList();
                    foreach (var itemDefinition in definition.Questions)
                    {
                        // The filter tests the question's own IsAssessment, so a question not
                        // flagged as an assessment gets an empty action list.
                        itemDefinition.CorrectiveActions = _db.CorrectiveActionDefinitions.Get(ca => ca.AssessmentItemDefinitionId == itemDefinition.Id && itemDefinition.IsAssessment == true).ToList();
                    }
                    categories.Add(definition);
                }
            }
            return categories;
        }

        public AssessmentCategory GetAssessmentCategory(string assessmentStringId, string categoryStringId)
        {
            var category = _db.AssessmentCategories.Get(i => i.AssessmentStringId == assessmentStringId && i.CategoryId == categoryStringId).FirstOrDefault();
            return category;
        }

        /// <summary>
        /// Matches by category id alone across all assessments, and returns null when no category
        /// matches.
        /// </summary>
        public string GetAssessmentCategoryName(string categoryStringId)
        {
            var category = _db.AssessmentCategories.Get(i => i.CategoryId == categoryStringId).FirstOrDefault();
            return category?.Text;
        }

        #region Assessment Helpers

        /// <summary>
        /// Overrides the stored name from the localized cache using the current data locale, then
        /// "en". When the cache has rows but neither locale matches this assessment, Name becomes
        /// null.
        /// </summary>
        public Models.Assessment.Assessment GetAssessment(int id)
        {
            var assessment = _db.Assessments.Get(id);
            if (assessment != null)
            {
                if (_localAssessmentNames?.Any() == true)
                {
                    assessment.Name = _localAssessmentNames?.FirstOrDefault(x => x.ChecklistDefinitionId == assessment.Id && x.Locale == _localizationService?.DataLocale)?.Value;
                    if (string.IsNullOrEmpty(assessment.Name))
                    {
                        assessment.Name = _localAssessmentNames?.FirstOrDefault(x => x.ChecklistDefinitionId == assessment.Id && x.Locale == "en")?.Value;
                    }
                }
            }

            return assessment;
        }

        /// <summary>
        /// Same name localization as GetAssessment, but the lookup is by string id and takes the
        /// first match.
        /// </summary>
        public Models.Assessment.Assessment GetAssessmentByString(string stringId)
        {
            var assessment = _db.Assessments.Get(i => i.AssessmentStringId == stringId).FirstOrDefault();
            if (assessment != null)
            {
                if (_localAssessmentNames?.Any() == true)
                {
                    assessment.Name = _localAssessmentNames?.FirstOrDefault(x => x.ChecklistDefinitionId == assessment.Id && x.Locale == _localizationService?.DataLocale)?.Value;
                    if (string.IsNullOrEmpty(assessment.Name))
                    {
                        assessment.Name = _localAssessmentNames?.FirstOrDefault(x => x.ChecklistDefinitionId == assessment.Id && x.Locale == "en")?.Value;
                    }
                }
            }

            return assessment;
        }

        /// <summary>
        /// Descending order followed by FirstOrDefault returns the latest entry by
        /// EnteredDateTime, or null when there is none.
        /// </summary>
        private ChecklistItemEntry GetLastAssessmentEntry(int assessmentItemId)
        {
            return _db.ChecklistItemEntries.Get(e => e.ChecklistItemId == assessmentItemId)
                .OrderByDescending(e => e.EnteredDateTime)
                .FirstOrDefault();
        }

        /// <summary>
        /// Looks the assessment up by id, then loads it again by the Id of the row found.
        /// </summary>
        private Models.Assessment.Assessment GetAssessmentForId(int assessmentId)
        {
            int assessmentDefId = _db.Assessments.Get(assessmentId).Id;
            Models.Assessment.Assessment assessment = _db.Assessments.Get(assessmentDefId);
            return assessment;
        }

        /// <summary>
        /// Both branches run the same query, so the result is the latest entry by EnteredDateTime
        /// whatever isDraftSummary is.
        /// </summary>
        public ChecklistItemEntry GetLastSavedAssessmentEntry(int assessmentItemId, bool isDraftSummary)
        {
            ChecklistItemEntry entry;
            if (isDraftSummary)
            {
                entry = _db.ChecklistItemEntries.Get(e => e.ChecklistItemId == assessmentItemId)
                    .OrderByDescending(e => e.EnteredDateTime)
                    .FirstOrDefault();
            }
            else
            {
                entry = _db.ChecklistItemEntries.Get(e => e.ChecklistItemId == assessmentItemId)
                    .OrderByDescending(e => e.EnteredDateTime)
                    .FirstOrDefault();
            }
            return entry;
        }

        /// <summary>
        /// Returns null unless the item with this id also belongs to the given assessment and
        /// organization and is flagged as an assessment item.
        /// </summary>
        public ChecklistItem GetAssessmentItem(int id, string assessmentStringId, string orgString)
        {
            return _db.ChecklistItems.Get(i => i.Id == id && i.AssessmentStringId == assessmentStringId && i.Organization == orgString && i.IsAssessment == true).FirstOrDefault();
        }

        /// <summary>
        /// Returns the latest matching entry, or null.
        /// </summary>
        public ChecklistItemEntry GetAssessmentItemEntry(string questionStringId, string assessmentStringId, string orgString)
        {
            return _db.ChecklistItemEntries.Get(i => i.QuestionString == questionStringId && i.AssessmentStringId == assessmentStringId && i.OrganizationString == orgString && i.IsAssessment == true)
                .OrderByDescending(e => e.EnteredDateTime)
                .FirstOrDefault();
        }

        public IList<ChecklistItem> GetAssessmentItems(string orgString, string assessmentStringId)
        {
            return _db.ChecklistItems.Get(i => i.AssessmentStringId == assessmentStringId && i.Organization == orgString).ToList();
        }

        public IList<ChecklistItem> GetAssessmentItems(string orgString, string assessmentStringId, string categoryStringId)
        {
            return _db.ChecklistItems.Get(i => i.AssessmentStringId == assessmentStringId && i.Organization == orgString && i.CategoryId == categoryStringId).ToList();
        }

        /// <summary>
        /// Counts definitions, not the per-location items created from them.
        /// </summary>
        public int GetAssessmentItemCount(string assessmentStringId)
        {
            return _db.ChecklistItemDefinitions.Get(i => i.AssessmentStringId == assessmentStringId).ToList().Count();
        }

        public int GetAssessmentItemCountByCategory(string assessmentStringId, string categoryStringId)
        {
            return _db.ChecklistItemDefinitions.Get(i => i.AssessmentStringId == assessmentStringId && i.CategoryId == categoryStringId).ToList().Count();
        }

        /// <summary>
        /// This overload has no organization filter, so it returns the category's items from every
        /// location.
        /// </summary>
        public IList<ChecklistItem> GetAssessmentItemsByCategory(string assessmentStringId, string categoryId)
        {
            return _db.ChecklistItems.Get(i => i.AssessmentStringId == assessmentStringId && i.CategoryId == categoryId).ToList();
        }

        public IList<ChecklistItem> GetAssessmentItemsByCategory(string orgStringId, string assessmentStringId, string categoryId)
        {
            return _db.ChecklistItems.Get(i => i.Organization == orgStringId && i.AssessmentStringId == assessmentStringId && i.CategoryId == categoryId).ToList();
        }

        /// <summary>
        /// Counts distinct questions answered, not entries. For example, three entries for one
        /// question and one for another give 2.
        /// </summary>
        public int GetAssessmentCompletedCountByCategory(string assessmentStringId, string orgStringId, string categoryStringId)
        {
            return _db.ChecklistItemEntries.Get(i => i.AssessmentStringId == assessmentStringId && i.OrganizationString == orgStringId && i.CategoryId == categoryStringId)
                    .GroupBy(j => j.QuestionString)
                    .Select(j => j.FirstOrDefault())
                    .Count();
        }

        /// <summary>
        /// Matches definitions by either definition id column, and converts each one with the
        /// argument 0. An empty result gives an empty list.
        /// </summary>
        public IEnumerable<ChecklistItemCorrectiveAction> GetCorrectiveActions(int assessmentItemDefinitionId)
        {
            List<ChecklistItemCorrectiveAction> correctiveActions = new List<ChecklistItemCorrectiveAction>();
            var actionsByItemDef = _db.CorrectiveActionDefinitions.Get(ca => ca.ChecklistItemDefinitionId == assessmentItemDefinitionId || ca.AssessmentItemDefinitionId == assessmentItemDefinitionId);
            Logger.Info($"AssessmentItemDefinitionId: {assessmentItemDefinitionId}");
            if (actionsByItemDef.Any())
            {
                foreach (var action in actionsByItemDef)
                {
                    correctiveActions.Add(action.ToChecklistItemCorrectiveAction(0));
                }
            }
            return correctiveActions;
        }

        /// <summary>
        /// Throws ArgumentException when the item does not exist. Options are found by the item's
        /// DefinitionId, and their names are localized with an "en" fallback; with no cached name,
        /// an option's Name is null.
        /// </summary>
        public IEnumerable<MultipleChoiceOption> GetMultipleChoiceOptions(int assessmentItemId)
        {
            var dataLocale = _localizationService.DataLocale;
            var item = _db.ChecklistItems.Get(assessmentItemId);
            if (item == null)
            {
                throw new ArgumentException($"Assessment item with ID ${assessmentItemId} was not found");
            }
            var options = _db.MultipleChoiceOptions.Get(o => o.AssessmentItemDefinitionId == item.DefinitionId).ToList();
            foreach (var option in options)
            {
                option.Name = _localAssessmentMultipleChoiceNames?.FirstOrDefault(x => x.MultipleChoiceOptionId == option.Id && x.Locale == _localizationService?.DataLocale)?.Value;
                if (string.IsNullOrEmpty(option.Name))
                {
                    option.Name = _localAssessmentMultipleChoiceNames?.FirstOrDefault(x => x.MultipleChoiceOptionId == option.Id && x.Locale == "en")?.Value;
                }
            }

            return options;
        }

        /// <summary>
        /// Returns the first location with this organization string, or null.
        /// </summary>
        public AssessmentLocation GetLocation(string orgString)
        {
            var location = _db.AssessmentLocations.Get(i => i.Organization == orgString).FirstOrDefault();
            if (location == null)
            {
                location = null;
            }
            return location;
        }
        /// <summary>
        /// Ordered by IsInSpec descending.
        /// </summary>
        public IList<ChecklistItem> GetAssessmentSummaryDraft(string assessmentStringId, string orgString)
        {
            IList<ChecklistItem> items = new List<ChecklistItem>();
            items = _db.ChecklistItems.Get(i => i.Organization == orgString && i.IsAssessment == true && i.IsCompleted == true && i.AssessmentStringId == assessmentStringId).OrderByDescending(i => i.IsInSpec).ToList();
            Logger.Info(string.Format("Loading {0} Assessment Items into Summary draft for assessment {1} on location {2}", items?.Count(), assessmentStringId, orgString));
            return items;
        }
        /// <summary>
        /// Items not yet completed, whether answered or not.
        /// </summary>
        public IList<ChecklistItem> GetAssessmentSummaryDraftSkipped(string assessmentStringId, string orgString)
        {
            IList<ChecklistItem> items = new List<ChecklistItem>();
            items = _db.ChecklistItems.Get(i => i.Organization == orgString && i.IsAssessment == true && i.IsCompleted == false && i.AssessmentStringId == assessmentStringId).ToList();
            Logger.Info(string.Format("Loading {0} Skipped Assessment Items into Summary draft for assessment {1} on location {2}", items?.Count(), assessmentStringId, orgString));
            return items;
        }
        public IList<ChecklistItem> GetAssessmentSummaryDraftNo(string assessmentStringId, string orgString)
        {
            IList<ChecklistItem> items = new List<ChecklistItem>();
            // Excludes N/A answers, so only real failures (out of spec, above or below it) are listed.
            items = _db.ChecklistItems.Get(i => i.Organization == orgString && 
                i.IsAssessment == true && 
                i.IsCompleted == true &&
                i.IsInputNA == false &&
                i.IsInSpec != InSpecStatus.InSpec &&
                i.AssessmentStringId == assessmentStringId).ToList();
            Logger.Info(string.Format("Loading {0} [NO] Assessment Items into Summary draft for assessment {1} on location {2}", items?.Count(), assessmentStringId, orgString));
            return items;
        }
        /// <summary>
        /// Together with the No and N/A lists, this splits completed items: N/A by IsInputNA, and
        /// the rest by whether IsInSpec equals InSpec.
        /// </summary>
        public IList<ChecklistItem> GetAssessmentSummaryDraftYes(string assessmentStringId, string orgString)
        {
            IList<ChecklistItem> items = new List<ChecklistItem>();
            items = _db.ChecklistItems.Get(i => i.Organization == orgString &&
                 i.IsAssessment == true &&
                 i.IsCompleted == true &&
                 i.IsInputNA == false &&
                 i.IsInSpec == InSpecStatus.InSpec &&
                 i.AssessmentStringId == assessmentStringId).ToList();
            Logger.Info(string.Format("Loading {0} [Yes] Assessment Items into Summary draft for assessment {1} on location {2}", items?.Count(), assessmentStringId, orgString));
            return items;
        }
        public IList<ChecklistItem> GetAssessmentSummaryDraftNA(string assessmentStringId, string orgString)
        {
            IList<ChecklistItem> items = new List<ChecklistItem>();
            items = _db.ChecklistItems.Get(i => i.Organization == orgString &&
                 i.IsAssessment == true &&
                 i.IsCompleted == true &&
                 i.IsInputNA == true &&
                 i.AssessmentStringId == assessmentStringId).ToList();
            Logger.Info(string.Format("Loading {0} [N/A] Assessment Items into Summary draft for assessment {1} on location {2}", items?.Count(), assessmentStringId, orgString));
            return items;
        }
        /// <summary>
        /// Matches the assignment id stamped on each location by SaveAssessmentLocations, and sorts
        /// by OrganizationName.
        /// </summary>
        public IList<Models.Assessment.AssessmentLocation> GetAssessmentLocations(string assessmentStringId)
        {
            IList<Models.Assessment.AssessmentLocation> locations = new List<Models.Assessment.AssessmentLocation>();
            var orgList = _db.AssessmentLocations.Get(i => i.MobileAssessmentString == assessmentStringId).OrderBy(i => i.OrganizationName);
            if (orgList.Any())
            {
                foreach (var ol in orgList)
                {
                    locations.Add(ol);
                }
            }
            return locations;
        }

        public Models.Assessment.AssessmentLocation GetAssessmentLocation(string orgString)
        {
            return _db.AssessmentLocations.Get(i => i.Organization == orgString).FirstOrDefault();
        }

        /// <summary>
        /// Resolves the organization to its stored location Id, follows the employee links for that
        /// Id, and skips links whose employee row no longer exists. An unknown organization gives
        /// -1, which the positive check turns into an empty list.
        /// </summary>
        public IList<Models.Assessment.AssessmentEmployee> GetAssessmentEmployeesByLocation(string orgString)
        {
            /// Create empty list
            IList<Models.Assessment.AssessmentEmployee> results = new List<Models.Assessment.AssessmentEmployee>();
            /// Attempt to load the id for the location
            int orgId = GetLocationId(orgString);
            /// Good id and no corrupted database run
            if (orgId > 0)
            {
                /// Get employeelocation join entries of all types
                var employeeLocationJoins = _db.EmployeeLocations.Get(i => i.OrganizationId == orgId).ToList();
                /// No corrupted join run and more than one ID
                if (employeeLocationJoins.Any())
                {
                    /// Cycle through employee join rows
                    foreach(var join in employeeLocationJoins)
                    {
                        /// Get the employee of type employee
                        var emp = GetEmployeeById(join.UserId);
                        /// No corrupted employee
                        if (emp != null)
                        {
                            results.Add(emp);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Returns -1 when no location has this organization string.
        /// </summary>
        public int GetLocationId(string orgString)
        {
            var storedAssessmentLocation = _db.AssessmentLocations.Get(i => i.Organization == orgString).FirstOrDefault();
            if (storedAssessmentLocation == null)
            {
                return -1;
            }
            return storedAssessmentLocation.Id;
        }

        public AssessmentEmployee GetEmployeeById(int userId)
        {
            return _db.AssessmentEmployees.Get(userId);
        }

        /// <summary>
        /// Rebuilds the dictionary without a remote fetch on every call. With refresh false,
        /// BuildAliasDictionary reaches no await and finishes before the field is read. Returns an
        /// empty string when no dictionary is selected or the key has no case.
        /// </summary>
        public string GetAlias(AliasKey key)
        {
            BuildAliasDictionary();
            var dict = _assessmentAliasDictionary;
            if (dict == null)
            {
                return string.Empty;
            }
            switch (key)
            {
                case AliasKey.Assessment:
                    return dict.Assessment;
                case AliasKey.Assessments:
                    return dict.Assessments;
                case AliasKey.Assignment:
                    return dict.Assignment;
                case AliasKey.Assignments:
                    return dict.Assignments;
                case AliasKey.Category:
                    return dict.Category;
                case AliasKey.Categories:
                    return dict.Categories;
                case AliasKey.CMUser:
                    return dict.CMUser;
                case AliasKey.CMUsers:
                    return dict.CMUsers;
                case AliasKey.Question:
                    return dict.Question;
                case AliasKey.Questions:
                    return dict.Questions;
                case AliasKey.CommonIssueGroup:
                    return dict.CommonIssueGroup;
                case AliasKey.CommonIssueGroups:
                    return dict.CommonIssueGroups;
                case AliasKey.CommonIssue:
                    return dict.CommonIssue;
                case AliasKey.CommonIssues:
                    return dict.CommonIssues;
                case AliasKey.PreventativeActionGroup:
                    return dict.PreventativeActionGroup;
                case AliasKey.PreventativeActionGroups:
                    return dict.PreventativeActionGroups;
                case AliasKey.PreventativeAction:
                    return dict.PreventativeAction;
                case AliasKey.PreventativeActions:
                    return dict.PreventativeActions;
                case AliasKey.Owner:
                    return dict.Owner;
                case AliasKey.Owners:
                    return dict.Owners;
                case AliasKey.Priority:
                    return dict.Priority;
                case AliasKey.Priorities:
                    return dict.Priorities;
                case AliasKey.Period:
                    return dict.Period;
                case AliasKey.Periods:
                    return dict.Periods;
                case AliasKey.Organization:
                    return dict.Organization;
                case AliasKey.Organizations:
                    return dict.Organizations;
                case AliasKey.AssessmentSummary:
                    return dict.AssessmentSummary;
                case AliasKey.AssessmentSummaries:
                    return dict.AssessmentSummaries;
                default:
                    return string.Empty;
            }
        }

        public IList<CorrectiveImage> GetCorrectiveImages(ChecklistItem item, string organization, string assessment)
        {
            if (item == null || organization == null || assessment == null)
            {
                return null;
            }
            var photos = _db.CorrectiveImages.Get(i => i.AssessmentId == assessment && i.QuestionStringId == item.QuestionStringId && i.Location == item.Organization).ToList();
            return photos;
        }
        #endregion

    }
}
