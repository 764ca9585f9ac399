/*
 * Keeps the local database copy of server tasks, their responses and their photos in step with the
 * API, and sends tasks and responses made on this tablet. A locally made entry and its copied
 * photos are stored unsynced first; PushTaskEntries or PushTaskResponseEntries then uploads photos
 * still lacking a key and sends the entries, marking them synced only on success, and PushEntries
 * retries every unsynced one. PullTaskDefinitions replaces the server-side rows in one
 * transaction, reusing local files whose key matches, then downloads photos still missing.
 * Corrective photos are matched against the slider, uploaded if needed, and pruned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Logging;
using PCLStorage;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// The server's tasks and their responses, the tasks and responses made on this tablet, and the
    /// photos of all of them; also the photos taken for corrective actions.
    /// </summary>
    public class CustomerTaskResponseService : ICustomerTaskResponseService
    {
        private readonly IApiDataService _apiDataService;
        private readonly IRensaZaDatabase _db;
        private readonly ITimeService _timeService;
        private readonly INotificationService _notificationService;
        private readonly ISettingsService _settingsService;
        private readonly IFileSystemService _fileSystemService;

        public CustomerTaskResponseService(
            IApiDataService apiDataService,
            IRensaZaDatabase db,
            ITimeService timeService,
            INotificationService notificationService,
            ISettingsService settingsService,
            IFileSystemService fileSystemService)
        {
            _apiDataService = apiDataService;
            _db = db;
            _timeService = timeService;
            _notificationService = notificationService;
            _settingsService = settingsService;
            _fileSystemService = fileSystemService;
        }

        /// <summary>
        /// Read from settings on each use; with none stored the setting is 0, so entries carry "0".
        /// </summary>
        private string GroupId => _settingsService.GetInt("GroupId", 0).ToString();

        #region Reading

        /// <summary>
        /// Definitions come newest first, each carrying its photos not flagged IsDelete and its
        /// server responses ordered oldest first; one photo query and one response query are run
        /// per definition.
        /// </summary>
        public IList<TaskDefinition> GetTaskDefinitions()
        {
            var definitions = _db.TaskDefinitions.GetAll().OrderByDescending(d => d.CreatedAt).ToList();
            foreach (var definition in definitions)
            {
                definition.Images = GetTaskImages(definition.Id);
                var definitionId = definition.Id;
                definition.TaskResponses = _db.TaskResponseDefinitions.Get(r => r.TaskId == definitionId).OrderBy(r => r.CreatedAt).ToList();
            }
            return definitions;
        }

        /// <summary>
        /// Active tasks are the ones nobody has answered yet, neither on the server nor from this
        /// tablet.
        /// </summary>
        public IList<TaskMessage> GetTasks(bool getOnlyActiveTasks)
        {
            var definitions = _db.TaskDefinitions.GetAll().OrderByDescending(d => d.CreatedAt).ToList();
            if (getOnlyActiveTasks)
            {
                // An answer counts whether it came from the server (response definitions) or was
                // made here and may still be unsynced (response entries); e.g. a definition with
                // ExternalTaskId X is dropped when either table holds a row with X.
                var answered = new HashSet<string>(_db.TaskResponseDefinitions.GetAll().Select(r => r.ExternalTaskId)
                    .Concat(_db.TaskResponseEntries.GetAll().Select(r => r.ExternalTaskId)));
                definitions = definitions.Where(d => !answered.Contains(d.ExternalTaskId)).ToList();
            }

            return definitions.Select(d => new TaskMessage
            {
                Id = d.Id,
                ExternalTaskId = d.ExternalTaskId,
                Date = d.CreatedAt,
                Title = d.TaskTitle,
                Description = d.TaskDescription,
                Comments = d.Comments
            }).ToList();
        }

        public IList<TaskImage> GetTaskImages(int taskId)
        {
            // Rows flagged IsDelete stay in the table but are not returned.
            return _db.TaskImages.Get(i => i.TaskDefinitionId == taskId && !i.IsDelete).ToList();
        }

        public IList<TaskResponseImage> GetTaskResponseImages(int taskId)
        {
            return _db.TaskResponseImages.Get(i => i.TaskDefinitionId == taskId && !i.IsDelete).ToList();
        }

        #endregion

        #region Tasks made on the tablet

        /// <summary>
        /// Saves the entry and its photos before trying to send, so a failed send leaves them
        /// stored and unsynced for PushEntries to retry; the entry is returned whether or not the
        /// send worked.
        /// </summary>
        public async Task<TaskEntry> PushTaskEntry(TaskMessage message, IList<SliderImage> images)
        {
            var folder = await _fileSystemService.GetTaskImagesSubFolder();
            var entry = new TaskEntry
            {
                // The server gives the task its id; until then a local key keeps entries apart.
                ExternalTaskId = Guid.NewGuid().ToString(),
                TaskTitle = message.Title,
                TaskDescription = message.Description,
                Comments = message.Comments,
                GroupId = GroupId,
                CreatedAt = message.Date ?? _timeService.NetworkTime,
                IsSynced = false
            };
            // Stored before any photo work or sending, with IsSynced false, which is what puts it
            // in PushEntries' query.
            _db.TaskEntries.Upsert(entry);

            var taskImages = new List<TaskImage>();
            // A null photo list is treated as empty.
            foreach (var image in images ?? new List<SliderImage>())
            {
                var taskImage = image.ToTaskImage();
                // The copy lives in the task photo folder; when copying is not possible the
                // original path is kept instead.
                taskImage.LocalImagePath = KeepCopy(image.ImageUrl, folder);
                // This local key, together with IsTaskEntry, is how PushTaskEntries finds these
                // photos again.
                taskImage.ExternalTaskId = entry.ExternalTaskId;
                taskImage.IsTaskEntry = true;
                taskImage.Extension = Path.GetExtension(taskImage.LocalImagePath);
                taskImage.CreatedAt = entry.CreatedAt;
                _db.TaskImages.Upsert(taskImage);
                taskImages.Add(taskImage);
            }
            // PushTaskEntries reloads Images from the database, so this list is replaced there by
            // the stored rows.
            entry.Images = taskImages;

            await PushTaskEntries(new List<TaskEntry> { entry });
            return entry;
        }

        /// <summary>
        /// Records a response to a server task with only the photos newly added in the slider, then
        /// tries to send it the same way PushTaskEntry does.
        /// </summary>
        public async Task<TaskResponseEntry> PushTaskResponseEntry(TaskResponseDefinition def, IList<SliderImage> images)
        {
            // Response photos are copied into their own folder, separate from task photos.
            var folder = await _fileSystemService.GetTaskResponseImagesSubFolder();
            var entry = new TaskResponseEntry
            {
                TaskDefinitionId = def.TaskId,
                ExternalTaskId = def.ExternalTaskId,
                ResponseTitle = def.ResponseTitle,
                ResponseDescription = def.ResponseDescription,
                GroupId = GroupId,
                CreatedAt = _timeService.NetworkTime,
                IsSynced = false
            };
            _db.TaskResponseEntries.Upsert(entry);

            // The slider also shows the photos already stored for the task; only new response
            // photos belong to this response.
            var known = new HashSet<string>(GetTaskImages(def.TaskId).Select(i => i.LocalImagePath)
                .Concat(GetTaskResponseImages(def.TaskId).Select(i => i.LocalImagePath)));
            var responseImages = new List<TaskResponseImage>();
            // Only slider photos flagged as response photos whose path is not already stored for
            // this task are taken; e.g. a slider showing two stored task photos and one new
            // response photo yields one response image.
            foreach (var image in (images ?? new List<SliderImage>()).Where(i => i.IsResponseImage && !known.Contains(i.ImageUrl)))
            {
                var responseImage = image.ToTaskResponseImage();
                responseImage.LocalImagePath = KeepCopy(image.ImageUrl, folder);
                responseImage.FileName = Path.GetFileName(responseImage.LocalImagePath);
                responseImage.Extension = Path.GetExtension(responseImage.LocalImagePath);
                responseImage.TaskDefinitionId = def.TaskId;
                responseImage.IsTaskResponseEntry = true;
                // Sharing the entry's CreatedAt is the link PushTaskResponseEntries uses to find
                // this response's photos, alongside the task id and IsTaskResponseEntry.
                responseImage.CreatedAt = entry.CreatedAt;
                _db.TaskResponseImages.Upsert(responseImage);
                responseImages.Add(responseImage);
            }
            entry.Images = responseImages;

            await PushTaskResponseEntries(new List<TaskResponseEntry> { entry });
            return entry;
        }

        /// <summary>
        /// Tasks are pushed before responses, and responses are still attempted when tasks fail;
        /// the result is true only if both pushes succeeded or had nothing to send.
        /// </summary>
        public async Task<bool> PushEntries()
        {
            var tasksPushed = await PushTaskEntries(_db.TaskEntries.Get(e => !e.IsSynced).ToList());
            var responsesPushed = await PushTaskResponseEntries(_db.TaskResponseEntries.Get(e => !e.IsSynced).ToList());
            return tasksPushed && responsesPushed;
        }

        /// <summary>
        /// Uploads the entries' photos, then sends the entries; true when nothing is left unsent.
        /// </summary>
        private async Task<bool> PushTaskEntries(IList<TaskEntry> entries)
        {
            // An empty list counts as success without calling the API.
            if (!entries.Any())
                return true;

            foreach (var entry in entries)
            {
                var externalTaskId = entry.ExternalTaskId;
                // Photos are reloaded by the entry's local key, so ones stored by an earlier call
                // are included.
                entry.Images = _db.TaskImages.Get(i => i.IsTaskEntry && i.ExternalTaskId == externalTaskId).ToList();
                // Each photo is uploaded once: IsUploaded is saved together with its key, so a
                // retry skips it.
                foreach (var image in entry.Images.Where(i => !i.IsUploaded))
                {
                    var key = await Upload(image.LocalImagePath, "tasks");
                    // A failed upload leaves the photo unmarked and the loop moves on; the entries
                    // are still sent below.
                    if (key == null)
                        continue;
                    image.S3Key = key;
                    image.IsUploaded = true;
                    image.UpdatedAt = _timeService.NetworkTime;
                    _db.TaskImages.Upsert(image);
                }
            }

            try
            {
                // A false reply keeps the entries unsynced for a later PushEntries.
                if (!await _apiDataService.SaveTaskEntries(entries))
                {
                    Logger.Info("Task push unsuccessful, will attempt again later");
                    return false;
                }
            }
            catch (Exception e) when (!(e is UnauthorizedAccessException))
            {
                Logger.Error("Failed while pushing tasks: " + e.Message);
                return false;
            }

            // One timestamp is taken for the whole batch, so every entry records the same sync
            // time.
            var syncTime = _timeService.NetworkTime;
            foreach (var entry in entries)
            {
                entry.IsSynced = true;
                entry.LastSyncedDateTime = syncTime;
            }
            // Entries are saved as synced only after the API accepted them, which takes them out
            // of PushEntries' next query.
            _db.TaskEntries.UpsertAll(entries, true);
            Logger.Info($"Pushed {entries.Count} task(s)");
            return true;
        }

        private async Task<bool> PushTaskResponseEntries(IList<TaskResponseEntry> entries)
        {
            if (!entries.Any())
                return true;

            foreach (var entry in entries)
            {
                var entryCreatedAt = entry.CreatedAt;
                var taskDefinitionId = entry.TaskDefinitionId;
                // Response photos carry no entry key, so they are matched by task id and a
                // CreatedAt exactly equal to the entry's, the value PushTaskResponseEntry gave
                // both.
                entry.Images = _db.TaskResponseImages
                    .Get(i => i.IsTaskResponseEntry && i.TaskDefinitionId == taskDefinitionId && i.CreatedAt == entryCreatedAt).ToList();
                foreach (var image in entry.Images.Where(i => !i.IsUploaded))
                {
                    var key = await Upload(image.LocalImagePath, "task_responses");
                    if (key == null)
                        continue;
                    image.S3Key = key;
                    image.IsUploaded = true;
                    image.UpdatedAt = _timeService.NetworkTime;
                    _db.TaskResponseImages.Upsert(image);
                }
            }

            try
            {
                if (!await _apiDataService.SaveTaskResponseEntries(entries))
                {
                    Logger.Info("Task response push unsuccessful, will attempt again later");
                    return false;
                }
            }
            catch (Exception e) when (!(e is UnauthorizedAccessException))
            {
                Logger.Error("Failed while pushing task responses: " + e.Message);
                return false;
            }

            var syncTime = _timeService.NetworkTime;
            foreach (var entry in entries)
            {
                entry.IsSynced = true;
                entry.LastSyncedDateTime = syncTime;
            }
            _db.TaskResponseEntries.UpsertAll(entries, true);
            Logger.Info($"Pushed {entries.Count} task response(s)");
            return true;
        }

        #endregion

        #region Tasks from the server

        /// <summary>
        /// Reports through the callback rather than a return value: false when the server sends no
        /// data or an error occurs, true after saving and downloading; an
        /// UnauthorizedAccessException escapes without calling it.
        /// </summary>
        public async Task PullTaskDefinitions(TaskCompletedCallback taskCallback)
        {
            Logger.Info("Refreshing task definitions from server");
            bool result;
            try
            {
                var definitions = (await _apiDataService.GetTaskDefinitions())?.Data;
                if (definitions == null)
                {
                    Logger.Warn("No task definitions received from the server");
                    taskCallback?.Invoke(false);
                    return;
                }

                // Photos the tablet took itself are known by their uploaded key and need no download.
                var localTaskImages = _db.TaskImages.Get(i => i.IsTaskEntry && i.S3Key != null).ToList();
                var localResponseImages = _db.TaskResponseImages.Get(i => i.IsTaskResponseEntry && i.S3Key != null).ToList();
                // Photos already downloaded for the previous server data are remembered too, since
                // the transaction below deletes their rows and their files can then be reused
                // instead of fetched again.
                var previousTaskImages = _db.TaskImages.Get(i => !i.IsTaskEntry && i.IsDownloaded).ToList();
                var previousResponseImages = _db.TaskResponseImages.Get(i => !i.IsTaskResponseEntry && i.IsDownloaded).ToList();

                // Deleting and re-inserting inside one transaction keeps the old set in place if a
                // step throws, instead of leaving it half replaced.
                _db.RunInTransaction(() =>
                {
                    _db.TaskDefinitions.DeleteAll();
                    _db.TaskResponseDefinitions.DeleteAll();
                    // Only server-side photos are deleted; photos of tasks and responses made here
                    // remain, as do all task entries and unsynced response entries.
                    _db.TaskImages.DeleteMultiple(_db.TaskImages.Get(i => !i.IsTaskEntry).Select(i => i.Id).ToList());
                    _db.TaskResponseImages.DeleteMultiple(_db.TaskResponseImages.Get(i => !i.IsTaskResponseEntry).Select(i => i.Id).ToList());
                    // Responses the server now holds are its own from here on.
                    _db.TaskResponseEntries.DeleteMultiple(_db.TaskResponseEntries.Get(e => e.IsSynced).Select(e => e.Id).ToList());

                    foreach (var definition in definitions)
                    {
                        _db.TaskDefinitions.Upsert(definition);
                        foreach (var image in definition.Images ?? new List<TaskImage>())
                        {
                            // The definition id is written onto each photo so GetTaskImages can
                            // find it by TaskDefinitionId.
                            image.TaskDefinitionId = definition.Id;
                            // A key match first reuses the tablet's own photo, then a previously
                            // downloaded file; IsDownloaded is set only when that file still
                            // exists, otherwise DownloadMissingImages fetches it.
                            var known = localTaskImages.FirstOrDefault(i => i.S3Key == image.S3Key)?.LocalImagePath
                                        ?? previousTaskImages.FirstOrDefault(i => i.S3Key == image.S3Key)?.LocalImagePath;
                            image.LocalImagePath = known;
                            image.IsDownloaded = known != null && File.Exists(known);
                            _db.TaskImages.Upsert(image);
                        }

                        foreach (var response in definition.TaskResponses ?? new List<TaskResponseDefinition>())
                        {
                            response.TaskId = definition.Id;
                            _db.TaskResponseDefinitions.Upsert(response);
                            foreach (var image in response.Images ?? new List<TaskResponseImage>())
                            {
                                image.TaskDefinitionId = definition.Id;
                                // Response photos carry both ids, so GetTaskResponseImages can
                                // find them by task.
                                image.TaskResponseDefinitionId = response.Id;
                                var known = localResponseImages.FirstOrDefault(i => i.S3Key == image.S3Key)?.LocalImagePath
                                            ?? previousResponseImages.FirstOrDefault(i => i.S3Key == image.S3Key)?.LocalImagePath;
                                image.LocalImagePath = known;
                                image.IsDownloaded = known != null && File.Exists(known);
                                _db.TaskResponseImages.Upsert(image);
                            }
                        }
                    }
                });

                // Runs after the transaction, so a failed download does not undo the saved
                // definitions; photos that fail stay not downloaded and are tried again on the
                // next pull.
                await DownloadMissingImages();
                Logger.Info($"Saved {definitions.Count} task definition(s)");
                result = true;
            }
            catch (Exception e) when (!(e is UnauthorizedAccessException))
            {
                Logger.Error("Error occurred while pulling task definitions. " + e.Message);
                result = false;
            }

            taskCallback?.Invoke(result);
        }

        /// <summary>
        /// Fetches every server-side photo not yet downloaded, storing the path and the flag only
        /// when a file was actually written.
        /// </summary>
        private async Task DownloadMissingImages()
        {
            var taskFolder = await _fileSystemService.GetTaskImagesSubFolder();
            foreach (var image in _db.TaskImages.Get(i => !i.IsTaskEntry && !i.IsDownloaded).ToList())
            {
                var path = await Download(image.S3Key, taskFolder);
                if (path == null)
                    continue;
                image.LocalImagePath = path;
                image.IsDownloaded = true;
                _db.TaskImages.Upsert(image);
            }

            var responseFolder = await _fileSystemService.GetTaskResponseImagesSubFolder();
            foreach (var image in _db.TaskResponseImages.Get(i => !i.IsTaskResponseEntry && !i.IsDownloaded).ToList())
            {
                var path = await Download(image.S3Key, responseFolder);
                if (path == null)
                    continue;
                image.LocalImagePath = path;
                image.IsDownloaded = true;
                _db.TaskResponseImages.Upsert(image);
            }
        }

        #endregion

        #region Corrective images

        /// <summary>
        /// Brings the stored corrective photos of one checklist item in line with the slider: each
        /// slider photo is matched to a stored one by path or key, or else copied and created,
        /// uploaded if not yet uploaded, and saved; stored photos left unmatched are deleted.
        /// </summary>
        public async Task<IList<CorrectiveImage>> PushCorrectiveImages(IList<SliderImage> images, string locationId, int localChecklistItemId, bool IsAssessmentItem)
        {
            // The item may be missing; its assessment fields then fall back to null and its
            // organization to locationId.
            var item = _db.ChecklistItems.Get(localChecklistItemId);
            var folder = await _fileSystemService.GetCorrectiveImageSubFolder();

            List<CorrectiveImage> stored;
            // Assessment photos are grouped by assessment, question and location rather than by
            // local item id; other photos by item id with no question id.
            if (IsAssessmentItem)
            {
                var assessmentStringId = item?.AssessmentStringId;
                var questionStringId = item?.QuestionStringId;
                var organization = item?.Organization ?? locationId;
                stored = _db.CorrectiveImages.Get(i => i.AssessmentId == assessmentStringId && i.QuestionStringId == questionStringId && i.Location == organization).ToList();
            }
            else
            {
                stored = _db.CorrectiveImages.Get(i => i.ChecklistItemId == localChecklistItemId && i.QuestionStringId == null).ToList();
            }

            var kept = new List<CorrectiveImage>();
            foreach (var image in images ?? new List<SliderImage>())
            {
                // A stored photo matches when its path equals the slider path or, for slider
                // photos that have a key, when the keys agree.
                var correctiveImage = stored.FirstOrDefault(i => i.LocalImagePath == image.ImageUrl || (image.S3Key != null && i.S3Key == image.S3Key));
                if (correctiveImage == null)
                {
                    correctiveImage = image.ToCorrectiveImage();
                    correctiveImage.LocalImagePath = KeepCopy(image.ImageUrl, folder);
                    correctiveImage.ChecklistItemId = localChecklistItemId;
                    correctiveImage.Location = IsAssessmentItem ? item?.Organization ?? locationId : locationId;
                    correctiveImage.QuestionStringId = IsAssessmentItem ? item?.QuestionStringId : null;
                    correctiveImage.AssessmentId = IsAssessmentItem ? item?.AssessmentStringId : null;
                }

                if (!correctiveImage.IsUploaded)
                {
                    var key = await Upload(correctiveImage.LocalImagePath, "corrective");
                    if (key != null)
                    {
                        correctiveImage.S3Key = key;
                        correctiveImage.IsUploaded = true;
                        // For assessment items the server is also told the assessment, occurrence,
                        // organization, category and question the new key belongs to; this happens
                        // only right after an upload succeeds.
                        if (IsAssessmentItem && item != null)
                        {
                            var assessmentStringId = item.AssessmentStringId;
                            var assessment = _db.Assessments.Get(a => a.AssessmentStringId == assessmentStringId).FirstOrDefault();
                            await _apiDataService.DelayedMediaUploadMeta(item.AssessmentStringId, assessment?.Occurrence, item.Organization,
                                item.CategoryId, item.QuestionStringId, key, true);
                        }
                    }
                }

                // Saved whether or not the upload worked, so an unuploaded photo is tried again on
                // the next call.
                _db.CorrectiveImages.Upsert(correctiveImage);
                kept.Add(correctiveImage);
            }

            // Photos removed from the slider are removed from the item.
            var removed = stored.Where(s => kept.All(k => k.Id != s.Id)).Select(s => s.Id).ToList();
            // Example: stored photos 1, 2 and 3 with a slider matching 1 and 3 plus a new one
            // keeps 1, 3 and the new photo and deletes 2.
            _db.CorrectiveImages.DeleteMultiple(removed);

            return kept;
        }

        #endregion

        #region Files

        /// <summary>
        /// Copies a picked photo into the app's own folder, so clearing the temporary folder keeps it.
        /// </summary>
        private static string KeepCopy(string sourcePath, IFolder folder)
        {
            try
            {
                // The source path comes back unchanged when it is empty, the folder is missing,
                // the file does not exist or any step throws, so callers keep the original path in
                // those cases.
                if (string.IsNullOrEmpty(sourcePath) || folder == null || !File.Exists(sourcePath))
                    return sourcePath;
                // Example: /tmp/abc.jpg with a folder at /app/photos gives /app/photos/abc.jpg; a
                // file of the same name already there is overwritten.
                var target = Path.Combine(folder.Path, Path.GetFileName(sourcePath));
                // When the photo already sits in the folder, copying it onto itself is skipped and
                // its own path is returned.
                if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(sourcePath), StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(folder.Path);
                    File.Copy(sourcePath, target, true);
                }
                return target;
            }
            catch (Exception e)
            {
                Logger.Warn($"Unable to keep a copy of {sourcePath}: {e.Message}");
                return sourcePath;
            }
        }

        private async Task<string> Upload(string localPath, string kind)
        {
            if (string.IsNullOrEmpty(localPath))
                return null;
            try
            {
                // Key layout: date folders, the location id (0 when unset), the kind, then a
                // timestamped file name; e.g. location 7, kind tasks and photo.jpg give
                // {yyyy/MM/dd}/7/tasks/{yyyyMMdd-HHmmss}_photo.jpg.
                var now = _timeService.NetworkTime;
                var locationId = _settingsService.GetInt("LocationId", 0);
                var key = $"{now:yyyy/MM/dd}/{locationId}/{kind}/{now:yyyyMMdd-HHmmss}_{Path.GetFileName(localPath)}";
                var mediaId = await _apiDataService.UploadMediaFile(localPath, key);
                // The id the server returns, not the key built above, is what callers store as
                // S3Key; an empty id counts as a failed upload.
                return string.IsNullOrEmpty(mediaId) ? null : mediaId;
            }
            catch (Exception e) when (!(e is UnauthorizedAccessException))
            {
                Logger.Error($"Unable to upload {localPath}: {e.Message}");
                return null;
            }
        }

        private async Task<string> Download(string s3Key, IFolder folder)
        {
            if (string.IsNullOrEmpty(s3Key) || folder == null)
                return null;
            try
            {
                var bytes = await _apiDataService.DownloadFile(s3Key);
                // A null or empty body counts as a failed download and nothing is written.
                if (bytes == null || bytes.Length == 0)
                    return null;
                Directory.CreateDirectory(folder.Path);
                // The file is named after the key's last segment, e.g. a key a/b/c.jpg becomes
                // c.jpg in the folder.
                var target = Path.Combine(folder.Path, Path.GetFileName(s3Key));
                File.WriteAllBytes(target, bytes);
                return target;
            }
            catch (Exception e) when (!(e is UnauthorizedAccessException))
            {
                Logger.Error($"Unable to download {s3Key}: {e.Message}");
                return null;
            }
        }

        #endregion
    }
}
