/*
 * Keeps checklist data on the device in step with the server: definitions are pulled and stored,
 * dated checklists are made from them each day, and the values a user records are saved and later
 * pushed back. Reads attach localized names, falling back from the data locale to "en" and then to
 * the stored name. Recording writes an entry, mirrors it onto the item row and recomputes the
 * list's progress in one transaction. Entries stay unsynced until a push batch is accepted. Media
 * uploads and resend scheduling flip synced entries back to unsynced so the next push sends them
 * again. Holiday definitions can pause list creation and alarms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services.Responses;
using AlnoVio.Core.Utility;
using AlnoVio.Logging;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Checklist definitions from the server, the dated checklists made from them and the entries
    /// recorded against their items.
    /// </summary>
    public class ChecklistService : IChecklistService
    {
        /// <summary>
        /// Settings key for the hash of the last definitions pulled; an empty value makes
        /// IsChecklistDefinitionUpdateNeeded answer true without asking the server.
        /// </summary>
        private const string ChecklistDefinitionsHashKey = "ChecklistDefinitionsHash";
        /// <summary>
        /// Settings key read by RefreshImagePack and passed to the server when it asks whether a
        /// newer image pack exists.
        /// </summary>
        private const string ChecklistImagePackHashKey = "ChecklistImagePackHash";
        /// <summary>
        /// Batch size handed to Partition in PushChecklistItems, so one request carries a bounded
        /// number of entries.
        /// </summary>
        private const int MaxPushBatchSize = 50;

        /// <summary>
        /// Raised only through DispatchChecklistUpdated; no method here raises it on its own after
        /// saving.
        /// </summary>
        public event ChecklistUpdated OnChecklistUpdated;
        public event ChecklistItemUpdated OnChecklistItemUpdated;

        private readonly IApiDataService _apiDataService;
        private readonly IRensaZaDatabase _db;
        private readonly IFileSystemService _fileSystemService;
        private readonly INotificationService _notificationService;
        private readonly ITimeService _timeService;
        private readonly ILocalizationService _localizationService;
        private readonly ISettingsService _settingsService;
        private readonly IDialogService _dialogService;

        public ChecklistService(
            IApiDataService apiDataService,
            IRensaZaDatabase db,
            IFileSystemService fileSystemService,
            INotificationService notificationService,
            ITimeService timeService,
            ILocalizationService localizationService,
            ISettingsService settingsService,
            IDialogService dialogService)
        {
            _apiDataService = apiDataService;
            _db = db;
            _fileSystemService = fileSystemService;
            _notificationService = notificationService;
            _timeService = timeService;
            _localizationService = localizationService;
            _settingsService = settingsService;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Falls back to "en" when there is no localization service or it reports no locale, so the
        /// locale lookups in this class always have a locale to compare against.
        /// </summary>
        private string DataLocale => _localizationService?.DataLocale ?? "en";

        #region Events

        /// <summary>
        /// With no subscribers the null-conditional call does nothing, so callers need not check
        /// first.
        /// </summary>
        public void DispatchChecklistUpdated(int checklistId)
        {
            OnChecklistUpdated?.Invoke(checklistId);
        }

        public void DispatchChecklistItemUpdated(int checklistItemId)
        {
            OnChecklistItemUpdated?.Invoke(checklistItemId);
        }

        #endregion

        #region Checklists

        /// <summary>
        /// Returns null for an unknown id. A found list has its Name replaced by the localized name
        /// before it is returned.
        /// </summary>
        public Checklist GetChecklist(int id)
        {
            var checklist = _db.Checklists.Get(id);
            if (checklist != null)
                LocalizeChecklist(checklist);
            return checklist;
        }

        public IList<Checklist> GetChecklists(bool excludeHolidays = false)
        {
            var checklists = _db.Checklists.GetAll().ToList();
            if (excludeHolidays)
            {
                // Lists whose start falls on or after the start of a holiday that pauses reminders
                // are dropped. The start comes from StartOf, so a timed holiday hides only the
                // intervals that start at or after its start time.
                checklists = checklists.Where(c => !IsPausedByHoliday(StartOf(c), h => h.PauseListReminders)).ToList();
                // Lists on a holiday that pauses the tablet's alarms stay listed, but raise no alarm.
                foreach (var checklist in checklists.Where(c => c.Interval != null && IsPausedByHoliday(StartOf(c), h => h.PauseTabletAlarms)))
                    checklist.Interval.CanNotify = false;
            }

            // Localizing happens after filtering, so only the lists that are returned cost the
            // name lookups.
            foreach (var checklist in checklists)
                LocalizeChecklist(checklist);

            return checklists;
        }

        /// <summary>
        /// Never returns null: when no row exists for the locale, a new unsaved object comes back
        /// with only the definition id and locale set and no value.
        /// </summary>
        public LocalChecklistName GetChecklistNameLocalized(int checklistDefinitionId, string locale = "en")
        {
            return _db.LocalChecklistNames.Get(n => n.ChecklistDefinitionId == checklistDefinitionId && n.Locale == locale).FirstOrDefault()
                   ?? new LocalChecklistName { ChecklistDefinitionId = checklistDefinitionId, Locale = locale };
        }

        /// <summary>
        /// Same pattern as the list name: a blank unsaved object when the item definition has no
        /// name in that locale.
        /// </summary>
        public LocalChecklistItemName GetChecklistItemNameLocalized(int checklistItemDefinitionId, string locale = "en")
        {
            return _db.LocalChecklistItemNames.Get(n => n.ChecklistItemDefinitionId == checklistItemDefinitionId && n.Locale == locale).FirstOrDefault()
                   ?? new LocalChecklistItemName { ChecklistItemDefinitionId = checklistItemDefinitionId, Locale = locale };
        }

        /// <summary>
        /// Category names are keyed by the string category id that SaveChecklistDefinition copies
        /// from FilterCategoryId.
        /// </summary>
        public LocalChecklistCategoryName GetChecklistCategoryNameLocalized(string checklistCategoryId, string locale = "en")
        {
            return _db.LocalChecklistCategories.Get(n => n.ChecklistCategoryId == checklistCategoryId && n.Locale == locale).FirstOrDefault()
                   ?? new LocalChecklistCategoryName { ChecklistCategoryId = checklistCategoryId, Locale = locale };
        }

        /// <summary>
        /// Matches on the interval id, the key SaveChecklistInstance uses to create one status row
        /// per list. Returns null when no row exists.
        /// </summary>
        public ChecklistCompletionStatus GetChecklistCompletionStatus(int intervalId)
        {
            return _db.ChecklistCompletionStatus.Get(s => s.IntervalId == intervalId).FirstOrDefault();
        }

        public ChecklistItem GetChecklistItem(int id)
        {
            var item = _db.ChecklistItems.Get(id);
            if (item != null)
                LocalizeItem(item);
            return item;
        }

        /// <summary>
        /// Items come back ordered by Location. Each one carries its localized name and
        /// description, its retry records and its corrective images, which makes a call cost
        /// several queries per item.
        /// </summary>
        public IEnumerable<ChecklistItem> GetChecklistItems(int checklistId)
        {
            var items = _db.ChecklistItems.Get(i => i.ChecklistId == checklistId).OrderBy(i => i.Location).ToList();
            foreach (var item in items)
            {
                LocalizeItem(item);
                item.RetryRecords = _db.RetryRecords.Get(r => r.ExternalItemId == item.Id).ToList();
                item.Images = _db.CorrectiveImages.Get(ci => ci.ChecklistItemId == item.Id).ToList();
            }
            return items;
        }

        public IEnumerable<ChecklistItem> GetChecklistItemsMeta(int checklistId)
        {
            // The rows as stored: no localized names, retry records or images are attached.
            return _db.ChecklistItems.Get(i => i.ChecklistId == checklistId).OrderBy(i => i.Location).ToList();
        }

        /// <summary>
        /// The newest entry by EnteredDateTime. When two entries share a time, the one with the
        /// higher Id wins, so the row written last is taken. Returns null when the item has no
        /// entry.
        /// </summary>
        public ChecklistItemEntry GetLastSavedChecklistEntry(int checklistItemId)
        {
            return _db.ChecklistItemEntries.Get(e => e.ChecklistItemId == checklistItemId)
                .OrderByDescending(e => e.EnteredDateTime)
                .ThenByDescending(e => e.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// Options hang off the item definition, not the checklist item, so every list made from
        /// the same definition shares them. An unknown item id throws rather than returning an
        /// empty list.
        /// </summary>
        public IEnumerable<MultipleChoiceOption> GetMultipleChoiceOptions(int checklistItemId)
        {
            var item = _db.ChecklistItems.Get(checklistItemId);
            if (item == null)
                throw new ArgumentException($"Checklist item with ID {checklistItemId} was not found");

            var options = _db.MultipleChoiceOptions.Get(o => o.ChecklistItemDefinitionId == item.DefinitionId).OrderBy(o => o.Location).ToList();
            foreach (var option in options)
            {
                // The id is copied into a local so the query predicate captures a plain value.
                var optionId = option.Id;
                var names = _db.LocalMultipleChoiceNames.Get(n => n.MultipleChoiceOptionId == optionId).ToList();
                option.LocalNames = names;
                // Fallback chain, for example with DataLocale "fr": a "fr" name if stored, else
                // the "en" name, else the option's own Name as pulled.
                option.Name = names.FirstOrDefault(n => n.Locale == DataLocale)?.Value
                              ?? names.FirstOrDefault(n => n.Locale == "en")?.Value
                              ?? option.Name;
            }
            return options;
        }

        /// <summary>
        /// Takes an item definition id, not a checklist item id. Assessment actions are excluded,
        /// and the rest follow their Location order, which SaveChecklistDefinition assigns from the
        /// server's order.
        /// </summary>
        public IEnumerable<ChecklistItemCorrectiveAction> GetCorrectiveActions(int checklistItemDefinitionId)
        {
            var definitions = _db.CorrectiveActionDefinitions
                .Get(ca => ca.ChecklistItemDefinitionId == checklistItemDefinitionId && !ca.IsAssessment)
                .OrderBy(ca => ca.Location)
                .ToList();

            var actions = new List<ChecklistItemCorrectiveAction>();
            foreach (var definition in definitions)
            {
                var definitionId = definition.Id;
                var descriptions = _db.LocalChecklistItemCorrectiveActionDescriptions
                    .Get(d => d.ChecklistItemCorrectiveActionDefinitionId == definitionId).ToList();
                // Id is overwritten with the definition id after conversion, so a caller's
                // selected action refers back to the definition row.
                var action = definition.ToChecklistItemCorrectiveAction(0);
                action.Id = definition.Id;
                action.Description = descriptions.FirstOrDefault(d => d.Locale == DataLocale)?.Value
                                     ?? descriptions.FirstOrDefault(d => d.Locale == "en")?.Value
                                     ?? definition.Description;
                actions.Add(action);
            }
            return actions;
        }

        public bool IsChecklistCompleted(int checklistId)
        {
            // An unknown id counts as not completed rather than throwing.
            return _db.Checklists.Get(checklistId)?.IsCompleted ?? false;
        }

        /// <summary>
        /// By default only unsynced entries on required items count. For example, a list whose only
        /// unsynced entry is on an optional item needs no sync unless requiredItemsOnly is false.
        /// </summary>
        public bool IsChecklistSyncNeeded(int checklistId, bool requiredItemsOnly = true)
        {
            var unsyncedEntries = _db.ChecklistItemEntries.Get(e => e.ChecklistId == checklistId && !e.IsSynced).ToList();
            if (!requiredItemsOnly)
                return unsyncedEntries.Any();

            var requiredItemIds = _db.ChecklistItems.Get(i => i.ChecklistId == checklistId && i.Required).Select(i => i.Id).ToList();
            return unsyncedEntries.Any(e => requiredItemIds.Contains(e.ChecklistItemId));
        }

        #endregion

        #region Recording

        /// <summary>
        /// Records a value (null clears it) as a new entry and updates the item and list to match.
        /// completedOn lets a caller stamp the entry with another time than the current network
        /// time.
        /// </summary>
        public ChecklistItemEntry SetValue(ChecklistItem checklistItem, IChecklistValue value, DateTime? completedOn = null,
            bool isSynced = false, bool isMediaSynced = false)
        {
            if (checklistItem == null)
                throw new ArgumentNullException(nameof(checklistItem));

            Logger.Info($"Saving {checklistItem.Name}: {value?.DisplayValue}");

            var now = _timeService.NetworkTime;
            var entryDateTime = completedOn ?? now;
            // Loaded before the transaction so its key can fill the entry when the item has none.
            // A missing list still lets the entry be saved, but then no progress is updated.
            var checklist = _db.Checklists.Get(checklistItem.ChecklistId);

            // The UTC stamp is derived from the same moment, so the local and UTC times of one
            // entry always describe one instant.
            var entry = new ChecklistItemEntry(checklistItem.Id, entryDateTime, entryDateTime.ToUniversalTime(), value, isSynced, isMediaSynced)
            {
                ChecklistId = checklistItem.ChecklistId,
                ExternalChecklistItemId = checklistItem.ExternalId,
                ExternalIntervalId = checklistItem.ExternalIntervalId,
                VersionId = checklistItem.VersionId,
                UniqueChecklistKey = checklistItem.UniqueChecklistKey ?? checklist?.UniqueChecklistKey,
                RetryRecords = checklistItem.RetryRecords
            };

            // The entry, item and progress writes share one transaction, so a failure leaves
            // neither a half-updated item nor a progress figure that disagrees with the entries.
            _db.RunInTransaction(() =>
            {
                _db.ChecklistItemEntries.Upsert(entry);

                // The item row mirrors its latest entry; a null value leaves the item incomplete.
                checklistItem.IsCompleted = value != null;
                checklistItem.CompletedDateTime = value != null ? entryDateTime : (DateTime?)null;
                // Derived from CompletedDateTime, so it is null exactly when the local time is
                // null.
                checklistItem.CompletedDateTimeUtc = checklistItem.CompletedDateTime?.ToUniversalTime();
                checklistItem.IsInSpec = entry.IsInSpec;
                checklistItem.IsInputNA = value?.IsInputNA ?? false;
                checklistItem.Value = value;
                checklistItem.RawValue = entry.RawValue;
                checklistItem.PhotoPath = entry.PhotoPath;
                checklistItem.AddPhoto = entry.AddPhoto;
                checklistItem.AddText = entry.AddText;
                // Set from the caller's flag, so recording a new value with the default false
                // queues the item's media for UploadUnsynchronizedMedia again.
                checklistItem.IsMediaSynced = isMediaSynced;
                _db.ChecklistItems.Upsert(checklistItem);

                if (checklist != null)
                    UpdateProgress(checklist);
            });

            return entry;
        }

        /// <summary>
        /// Attaches the chosen action and free-text response to the item's latest entry. Returns
        /// the Upsert result, or 0 when the item has no entry yet, in which case nothing is
        /// written.
        /// </summary>
        public int SetCorrectiveAction(ChecklistItem checklistItem, ChecklistItemCorrectiveAction correctiveAction = null,
            string correctiveActionResponse = null)
        {
            if (checklistItem == null)
                throw new ArgumentNullException(nameof(checklistItem));

            // The corrective action belongs to the value just saved for the item.
            var entry = GetLastSavedChecklistEntry(checklistItem.Id);
            if (entry == null)
            {
                Logger.Warn("Corrective action could not be saved for " + checklistItem.Name + ": There is no checklist item entry saved!");
                return 0;
            }

            Logger.Info($"Saving corrective action for {checklistItem.Name}. Selected response ID: {correctiveAction?.ExternalId}");
            entry.SelectedCorrectiveActionId = correctiveAction?.Id;
            entry.SelectedCorrectiveActionExternalId = correctiveAction?.ExternalId;
            entry.CorrectiveActionResponse = correctiveActionResponse;
            // Clearing the flag puts the entry back in the next push, so the server receives the
            // action even if the value itself was already sent.
            entry.IsSynced = false;
            return _db.ChecklistItemEntries.Upsert(entry);
        }

        /// <summary>
        /// Adds one retry record holding the new value's serialized form and then recounts. The
        /// record's ExternalItemId is set to the local item Id, the same key GetChecklistItems and
        /// PurgeOldChecklists query by.
        /// </summary>
        public void BumpRetryCount(ChecklistItem checklistItem, IChecklistValue newValue)
        {
            if (checklistItem == null)
                throw new ArgumentNullException(nameof(checklistItem));

            var record = new RetryRecord
            {
                ExternalItemId = checklistItem.Id,
                Value = newValue?.SerializedValue,
                CreatedAt = _timeService.NetworkTime
            };
            _db.RetryRecords.Upsert(record);

            // The count follows the stored retry records, so a count that drifted is corrected here.
            var itemId = checklistItem.Id;
            checklistItem.RetryRecords = _db.RetryRecords.Get(r => r.ExternalItemId == itemId).ToList();
            // For example, with two stored records the new one makes the count 3, whatever
            // RetryCount held before.
            checklistItem.RetryCount = checklistItem.RetryRecords.Count;
            _db.ChecklistItems.Upsert(checklistItem);
        }

        /// <summary>
        /// Calling it again is harmless: a list with a CompletedDateTime returns at once.
        /// UpdateProgress can set IsCompleted without a time, so such a list still gets its time
        /// and status stamped here.
        /// </summary>
        public void SetCompleted(Checklist checklist)
        {
            if (checklist == null)
                throw new ArgumentNullException(nameof(checklist));
            if (checklist.CompletedDateTime.HasValue)
                return;

            Logger.Info($"Marking checklist completed (ID={checklist.Id} Name={checklist.Name})");
            var now = _timeService.NetworkTime;
            checklist.IsCompleted = true;
            checklist.CompletedDateTime = now;
            _db.Checklists.Upsert(checklist);

            // The status row is found by the list's interval id. When none exists, only the list
            // row is stamped.
            var status = GetChecklistCompletionStatus(checklist.IntervalId);
            if (status != null)
            {
                status.Completed = now;
                _db.ChecklistCompletionStatus.Upsert(status);
            }

            // A completed list raises no further reminder.
            _notificationService?.Cancel(checklist);
        }

        /// <summary>
        /// Called inside SetValue's transaction. It recounts from stored rows rather than adjusting
        /// counters, so the figures always match the items as written.
        /// </summary>
        private void UpdateProgress(Checklist checklist)
        {
            var checklistId = checklist.Id;
            var items = _db.ChecklistItems.Get(i => i.ChecklistId == checklistId).ToList();
            var completed = items.Count(i => i.IsCompleted);

            // IsStarted only ever turns on: clearing every value later leaves the list marked
            // started.
            checklist.IsStarted = checklist.IsStarted || completed > 0;
            // Once each required item has a value the list counts as completed; Complete records when.
            checklist.IsCompleted = checklist.CompletedDateTime.HasValue || items.Where(i => i.Required).All(i => i.IsCompleted);
            // Truncates toward zero. For example, 3 of 8 items completed gives 37.5, stored as 37.
            // A list with no items reports 100. A list with no required items counts as completed,
            // because All over an empty set is true.
            checklist.ProgressPercentage = items.Any() ? (int)((double)completed / items.Count * 100) : 100;
            _db.Checklists.Upsert(checklist);

            var status = GetChecklistCompletionStatus(checklist.IntervalId);
            if (status != null)
            {
                status.PercentComplete = checklist.ProgressPercentage;
                // Counts completed required items only; optional items affect PercentComplete but
                // not this figure.
                status.RequiredItemsComplete = items.Count(i => i.Required && i.IsCompleted);
                _db.ChecklistCompletionStatus.Upsert(status);
            }
        }

        #endregion

        #region Creation

        /// <summary>
        /// Makes the day's checklists from every stored definition. Without force, an interval that
        /// already has a list that day is skipped, so calling it repeatedly makes no duplicates. It
        /// returns true once the transaction ends; the number created goes only to the log.
        /// </summary>
        public bool CreateChecklists(DateTime? date = null, bool force = false)
        {
            // Only the date part is used, so any time of day passed in selects the same day.
            var day = (date ?? _timeService.NetworkTime).Date;
            var definitions = _db.ChecklistDefinitions.GetAll().ToList();
            Logger.Info($"Creating checklists for {day:yyyy-MM-dd} from {definitions.Count} definitions...");

            var created = 0;
            // All lists for the day are written in one transaction, so a failure part-way leaves
            // none of them.
            _db.RunInTransaction(() =>
            {
                foreach (var definition in definitions)
                {
                    var definitionId = definition.Id;
                    var intervals = _db.ChecklistIntervalDefinitions.Get(i => i.ChecklistDefinitionId == definitionId).ToList();

                    var due = new List<ChecklistIntervalDefinition>();
                    foreach (var interval in intervals)
                    {
                        if (!IsScheduledOn(interval, day))
                            continue;
                        // The holiday check uses the interval's start on that day. A timed holiday
                        // therefore pauses only intervals starting at or after its start time.
                        if (IsPausedByHoliday(day + interval.StartTime, h => h.PauseListReminders))
                        {
                            Logger.Info($"'{definition.Name}' interval {interval.ExternalId} is paused by a holiday on {day:yyyy-MM-dd}");
                            continue;
                        }
                        if (!force && ChecklistExists(definitionId, interval.ExternalId, day))
                            continue;
                        due.Add(interval);
                    }

                    if (!due.Any())
                        continue;

                    // The in-memory definition is narrowed to just the due intervals before
                    // instances are made, so only those get a list. The stored interval rows are
                    // not changed.
                    definition.Intervals = due;
                    // Assessment item definitions are left out, the same filter
                    // SaveChecklistDefinition and DeleteDefinitionChildren use for list items.
                    definition.Items = _db.ChecklistItemDefinitions
                        .Get(i => i.ChecklistDefinitionId == definitionId && !i.IsAssessment)
                        .OrderBy(i => i.Location)
                        .ToList();

                    foreach (var checklist in definition.CreateChecklistInstances(day))
                    {
                        SaveChecklistInstance(checklist);
                        created++;
                    }
                }
            });

            Logger.Info($"Created {created} checklist(s)");
            return true;
        }

        /// <summary>
        /// The write order matters. The interval is saved first so the list can take its id, and
        /// the list is saved before the items so they can take the list's id.
        /// </summary>
        private void SaveChecklistInstance(Checklist checklist)
        {
            _db.ChecklistIntervals.Upsert(checklist.Interval);
            checklist.IntervalId = checklist.Interval.Id;
            // A fresh key per instance, so forced re-creation of the same interval and day yields
            // a list with a different key. SetValue copies this key onto entries when the item has
            // none.
            checklist.UniqueChecklistKey = Guid.NewGuid().ToString();
            _db.Checklists.Upsert(checklist);

            foreach (var item in checklist.Items)
            {
                item.ChecklistId = checklist.Id;
                item.ExternalIntervalId = checklist.Interval.ExternalId;
                item.UniqueChecklistKey = checklist.UniqueChecklistKey;
            }
            _db.ChecklistItems.UpsertAll(checklist.Items, false);

            // Every new list starts with an empty status row keyed by its interval id.
            // UpdateProgress and SetCompleted fill it later.
            _db.ChecklistCompletionStatus.Upsert(new ChecklistCompletionStatus
            {
                IntervalId = checklist.IntervalId,
                ChecklistName = checklist.Name
            });
        }

        /// <summary>
        /// A list matches when it shares the definition, the exact StartDate (midnight of the day)
        /// and the interval's external id. The last of these is compared on the list's Interval
        /// object.
        /// </summary>
        private bool ChecklistExists(int definitionId, string externalIntervalId, DateTime day)
        {
            var existing = _db.Checklists.Get(c => c.DefinitionId == definitionId && c.StartDate == day).ToList();
            return existing.Any(c => c.Interval?.ExternalId == externalIntervalId);
        }

        /// <summary>
        /// An interval without recurrence rows recurs every day; otherwise a rule row must name the
        /// weekday (0 = Sunday, as the server's rules count it). Extra dates add a day, excluded
        /// dates remove one.
        /// </summary>
        private bool IsScheduledOn(ChecklistIntervalDefinition interval, DateTime day)
        {
            // Exclusions are checked first, so a date listed both as excluded and as extra is not
            // scheduled.
            if (ParseDates(interval.ExcludedTimes).Contains(day.Date))
                return false;
            if (ParseDates(interval.ExtraTimes).Contains(day.Date))
                return true;

            var externalId = interval.ExternalId;
            var rules = _db.ChecklistIntervalSchedules.Get(s => s.ExternalIntervalId == externalId).ToList();
            // Rules are keyed by the interval's external id, which SaveChecklistDefinition copies
            // onto each schedule row.
            if (!rules.Any())
                return true;

            var weekday = (int)day.DayOfWeek;
            // A rule with a null Day matches any weekday. For example, a Wednesday gives DayOfWeek
            // 3, which matches rules with Day 3 or null.
            return rules.Any(r => r.Day == null || r.Day == weekday);
        }

        /// <summary>
        /// Splits a '|'-separated string and keeps the date part of each entry that parses. Entries
        /// that fail to parse are skipped silently, and null or empty input gives an empty list.
        /// </summary>
        private static IList<DateTime> ParseDates(string dates)
        {
            if (string.IsNullOrEmpty(dates))
                return new List<DateTime>();

            return dates.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(d => DateTimeOffset.TryParse(d, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed.DateTime.Date : (DateTime?)null)
                .Where(d => d.HasValue)
                .Select(d => d.Value)
                .ToList();
        }

        /// <summary>
        /// Deletes lists that started before today minus dayThreshold days. For example, a
        /// threshold of 7 removes lists whose StartDate is earlier than seven days before the
        /// current network date. Returns how many lists were found, and 0 does no work at all.
        /// </summary>
        public int PurgeOldChecklists(int dayThreshold)
        {
            var threshold = _timeService.NetworkTime.Date.AddDays(-dayThreshold);
            var oldChecklists = _db.Checklists.Get(c => c.StartDate < threshold).ToList();
            if (!oldChecklists.Any())
                return 0;

            Logger.Info($"Purging {oldChecklists.Count} checklist(s) older than {threshold:yyyy-MM-dd}");
            _db.RunInTransaction(() =>
            {
                foreach (var checklist in oldChecklists)
                {
                    var checklistId = checklist.Id;
                    var itemIds = _db.ChecklistItems.Get(i => i.ChecklistId == checklistId).Select(i => i.Id).ToList();

                    // Entries still waiting for the server are kept; they carry their own ids.
                    var syncedEntryIds = _db.ChecklistItemEntries.Get(e => e.ChecklistId == checklistId && e.IsSynced && !e.ResendScheduled).Select(e => e.Id).ToList();
                    // Entries scheduled for resend count as pending too, so only entries both
                    // synced and not awaiting resend are removed.
                    _db.ChecklistItemEntries.DeleteMultiple(syncedEntryIds);
                    // Retry records go regardless of sync state.
                    _db.RetryRecords.DeleteMultiple(_db.RetryRecords.Get(r => itemIds.Contains(r.ExternalItemId)).Select(r => r.Id).ToList());
                    // Corrective images are removed only once uploaded; others stay so
                    // UploadUnsynchronizedMedia can still send them.
                    _db.CorrectiveImages.DeleteMultiple(_db.CorrectiveImages.Get(ci => itemIds.Contains(ci.ChecklistItemId) && ci.IsUploaded).Select(ci => ci.Id).ToList());
                    _db.ChecklistItems.DeleteMultiple(itemIds);

                    var intervalId = checklist.IntervalId;
                    _db.ChecklistCompletionStatus.DeleteMultiple(_db.ChecklistCompletionStatus.Get(s => s.IntervalId == intervalId).Select(s => s.Id).ToList());
                    // Interval and list rows are removed last, after everything that refers to
                    // them.
                    _db.ChecklistIntervals.Delete(intervalId);
                    _db.Checklists.Delete(checklistId);
                }
            });

            return oldChecklists.Count;
        }

        #endregion

        #region Definitions

        /// <summary>
        /// Stores one server definition with all its children. Items are matched by external id
        /// within the definition and keep their ids, while names, intervals, options and actions
        /// are cleared and written again. The caller in this class runs it inside a transaction.
        /// </summary>
        public void SaveChecklistDefinition(ChecklistDefinition definition)
        {
            // A definition the device already holds keeps its local id, so checklists already made
            // from it still find it.
            var externalId = definition.ChecklistExternalId;
            var existing = _db.ChecklistDefinitions.Get(d => d.ChecklistExternalId == externalId).FirstOrDefault();
            // A definition that is new here gets id 0 before Upsert.
            definition.Id = existing?.Id ?? 0;
            if (existing != null)
                DeleteDefinitionChildren(existing.Id, false);
            _db.ChecklistDefinitions.Upsert(definition);

            // Child rows take definition.Id as it stands after the Upsert above.
            foreach (var localizedName in definition.LocalizedNames ?? new List<LocalChecklistName>())
            {
                localizedName.ChecklistDefinitionId = definition.Id;
                _db.LocalChecklistNames.Upsert(localizedName);
            }

            // Category names are replaced only when the server sent a list. A null list leaves the
            // stored names untouched, while an empty list clears them.
            if (definition.LocalCategoryNames != null)
            {
                var categoryId = definition.FilterCategoryId;
                _db.LocalChecklistCategories.DeleteMultiple(_db.LocalChecklistCategories.Get(c => c.ChecklistCategoryId == categoryId).Select(c => c.Id).ToList());
            }
            foreach (var categoryName in definition.LocalCategoryNames ?? new List<LocalChecklistCategoryName>())
            {
                categoryName.ChecklistCategoryId = definition.FilterCategoryId;
                _db.LocalChecklistCategories.Upsert(categoryName);
            }

            // Schedules are linked to their interval by external id, not by the local interval id.
            foreach (var interval in definition.Intervals ?? new List<ChecklistIntervalDefinition>())
            {
                interval.ChecklistDefinitionId = definition.Id;
                _db.ChecklistIntervalDefinitions.Upsert(interval);
                foreach (var schedule in interval.ChecklistIntervalSchedules ?? new List<ChecklistIntervalSchedule>())
                {
                    schedule.ExternalIntervalId = interval.ExternalId;
                    _db.ChecklistIntervalSchedules.Upsert(schedule);
                }
            }

            var position = 0;
            foreach (var item in definition.Items ?? new List<ChecklistItemDefinition>())
            {
                var itemExternalId = item.ExternalId;
                var definitionId = definition.Id;
                var existingItem = _db.ChecklistItemDefinitions
                    .Get(i => i.ChecklistDefinitionId == definitionId && i.ExternalId == itemExternalId && !i.IsAssessment)
                    .FirstOrDefault();
                item.Id = existingItem?.Id ?? 0;
                item.ChecklistDefinitionId = definition.Id;
                // An item without a position takes its index in the server's order. For example,
                // Locations 0, 0 and 5 become 0, 1 and 5.
                item.Location = item.Location == 0 ? position : item.Location;
                _db.ChecklistItemDefinitions.Upsert(item);
                position++;

                foreach (var name in item.LocalizedNames ?? new List<LocalChecklistItemName>())
                {
                    name.ChecklistItemDefinitionId = item.Id;
                    _db.LocalChecklistItemNames.Upsert(name);
                }

                foreach (var description in item.LocalizedDescriptions ?? new List<LocalChecklistItemDescription>())
                {
                    description.ChecklistItemDefinitionId = item.Id;
                    _db.LocalChecklistItemDescriptions.Upsert(description);
                }

                var optionPosition = 0;
                foreach (var option in item.MultipleChoiceOptions ?? new List<MultipleChoiceOption>())
                {
                    option.ChecklistItemDefinitionId = item.Id;
                    // Options and actions always take their order of arrival as Location, whatever
                    // the server put there.
                    option.Location = optionPosition++;
                    _db.MultipleChoiceOptions.Upsert(option);
                    foreach (var optionName in option.LocalNames ?? new List<LocalMultipleChoiceName>())
                    {
                        optionName.MultipleChoiceOptionId = option.Id;
                        _db.LocalMultipleChoiceNames.Upsert(optionName);
                    }
                }

                var actionPosition = 0;
                foreach (var action in item.CorrectiveActions ?? new List<ChecklistItemCorrectiveActionDefinition>())
                {
                    action.ChecklistItemDefinitionId = item.Id;
                    action.IsAssessment = false;
                    action.Location = actionPosition++;
                    _db.CorrectiveActionDefinitions.Upsert(action);
                    foreach (var actionDescription in action.LocalizedDescriptions ?? new List<LocalChecklistItemCorrectiveActionDescription>())
                    {
                        actionDescription.ChecklistItemCorrectiveActionDefinitionId = action.Id;
                        _db.LocalChecklistItemCorrectiveActionDescriptions.Upsert(actionDescription);
                    }
                }

                // Runs for each item; items without an image key leave the image table alone.
                SaveListItemImage(definition, item);
            }

            // Items the server no longer lists for this definition are dropped.
            var savedItemIds = (definition.Items ?? new List<ChecklistItemDefinition>()).Select(i => i.Id).ToList();
            var ownId = definition.Id;
            _db.ChecklistItemDefinitions.DeleteMultiple(_db.ChecklistItemDefinitions
                .Get(i => i.ChecklistDefinitionId == ownId && !i.IsAssessment && !savedItemIds.Contains(i.Id)).Select(i => i.Id).ToList());
        }

        /// <summary>
        /// Creates or updates the image row for an item's list image, matched by storage key, so
        /// items sharing a key share one row.
        /// </summary>
        private void SaveListItemImage(ChecklistDefinition definition, ChecklistItemDefinition item)
        {
            if (string.IsNullOrEmpty(item.ListItemImageS3Key))
                return;

            var s3Key = item.ListItemImageS3Key;
            var image = _db.ListItemImages.Get(i => i.S3Key == s3Key).FirstOrDefault() ?? new ListItemImage { S3Key = s3Key, CreatedAt = _timeService.NetworkTime };
            // A changed image (another ETag) is fetched again by the next image refresh.
            if (image.Id != 0 && image.ETag != item.ListItemImageETag)
            {
                image.IsDownloaded = false;
                image.IsUpdate = true;
            }
            image.ListId = definition.ChecklistExternalId;
            // A non-numeric item external id is stored as 0.
            image.ListItemId = int.TryParse(item.ExternalId, out var listItemId) ? listItemId : 0;
            image.FileName = item.ListItemImageFileName;
            image.Extension = item.ListItemImageExtension;
            image.ContentType = item.ListItemImageContentType;
            image.ETag = item.ListItemImageETag;
            image.UpdatedAt = _timeService.NetworkTime;
            _db.ListItemImages.Upsert(image);
        }

        /// <summary>
        /// Removes what hangs off a stored definition (intervals, names, item options, corrective
        /// actions); with removeDefinition also the definition and its item definitions.
        /// </summary>
        private void DeleteDefinitionChildren(int definitionId, bool removeDefinition)
        {
            var intervals = _db.ChecklistIntervalDefinitions.Get(i => i.ChecklistDefinitionId == definitionId).ToList();
            var intervalExternalIds = intervals.Select(i => i.ExternalId).ToList();
            // Schedules are found through the intervals' external ids, so the intervals are read
            // before either is deleted.
            _db.ChecklistIntervalSchedules.DeleteMultiple(_db.ChecklistIntervalSchedules.Get(s => intervalExternalIds.Contains(s.ExternalIntervalId)).Select(s => s.Id).ToList());
            _db.ChecklistIntervalDefinitions.DeleteMultiple(intervals.Select(i => i.Id).ToList());
            _db.LocalChecklistNames.DeleteMultiple(_db.LocalChecklistNames.Get(n => n.ChecklistDefinitionId == definitionId).Select(n => n.Id).ToList());

            var itemIds = _db.ChecklistItemDefinitions.Get(i => i.ChecklistDefinitionId == definitionId && !i.IsAssessment).Select(i => i.Id).ToList();
            _db.LocalChecklistItemNames.DeleteMultiple(_db.LocalChecklistItemNames.Get(n => itemIds.Contains(n.ChecklistItemDefinitionId)).Select(n => n.Id).ToList());
            _db.LocalChecklistItemDescriptions.DeleteMultiple(_db.LocalChecklistItemDescriptions.Get(n => itemIds.Contains(n.ChecklistItemDefinitionId)).Select(n => n.Id).ToList());

            var optionIds = _db.MultipleChoiceOptions.Get(o => itemIds.Contains(o.ChecklistItemDefinitionId)).Select(o => o.Id).ToList();
            _db.LocalMultipleChoiceNames.DeleteMultiple(_db.LocalMultipleChoiceNames.Get(n => optionIds.Contains(n.MultipleChoiceOptionId)).Select(n => n.Id).ToList());
            _db.MultipleChoiceOptions.DeleteMultiple(optionIds);

            var actionIds = _db.CorrectiveActionDefinitions.Get(ca => !ca.IsAssessment && itemIds.Contains(ca.ChecklistItemDefinitionId)).Select(ca => ca.Id).ToList();
            _db.LocalChecklistItemCorrectiveActionDescriptions.DeleteMultiple(_db.LocalChecklistItemCorrectiveActionDescriptions
                .Get(d => actionIds.Contains(d.ChecklistItemCorrectiveActionDefinitionId)).Select(d => d.Id).ToList());
            _db.CorrectiveActionDefinitions.DeleteMultiple(actionIds);

            if (removeDefinition)
            {
                _db.ChecklistItemDefinitions.DeleteMultiple(itemIds);
                _db.ChecklistDefinitions.Delete(definitionId);
            }
        }

        /// <summary>
        /// A failed check answers false, so a server error means no pull rather than a repeated
        /// pull.
        /// </summary>
        public async Task<bool> IsChecklistDefinitionUpdateNeeded()
        {
            var hash = _settingsService.GetString(ChecklistDefinitionsHashKey);
            // Definitions never pulled: an update is needed without asking the server.
            if (string.IsNullOrEmpty(hash))
                return true;

            try
            {
                return await _apiDataService.ChecklistDefinitionsNeedUpdate(hash);
            }
            catch (Exception e)
            {
                Logger.Error("Error occurred while checking checklist definitions hash. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Pulls and stores every definition when the stored hash is stale. Returns true only when
        /// new definitions were saved.
        /// </summary>
        public async Task<bool> PullChecklistDefinitions()
        {
            Logger.Info("Refreshing checklist definitions from server");
            if (!await IsChecklistDefinitionUpdateNeeded())
            {
                Logger.Info("No checklist definition changes detected");
                return false;
            }

            DataResult<IList<ChecklistDefinition>> result;
            try
            {
                result = await _apiDataService.GetChecklistDefinitions();
            }
            catch (Exception e) when (!(e is UnauthorizedAccessException))
            {
                Logger.Error("Error occurred while pulling checklist definitions. " + e.Message);
                return false;
            }

            var definitions = result?.Data;
            if (definitions == null)
            {
                Logger.Warn("No checklist definitions received from the server");
                return false;
            }

            _db.RunInTransaction(() =>
            {
                // Definitions the server no longer sends are removed; the others are saved over.
                var keptExternalIds = definitions.Select(d => d.ChecklistExternalId).ToList();
                // The whole replacement runs in one transaction, so a failure leaves the previous
                // definitions in place.
                foreach (var removed in _db.ChecklistDefinitions.GetAll().Where(d => !keptExternalIds.Contains(d.ChecklistExternalId)).ToList())
                    DeleteDefinitionChildren(removed.Id, true);
                Logger.Info($"Saving {definitions.Count} checklist definitions");
                foreach (var definition in definitions)
                    SaveChecklistDefinition(definition);
            });

            // The hash is stored only after the definitions are saved.
            if (result is HashableResult<IList<ChecklistDefinition>> hashableResult)
                _settingsService.AddOrUpdate(ChecklistDefinitionsHashKey, hashableResult.Hash, string.Empty);

            return true;
        }

        #endregion

        #region Push

        /// <summary>
        /// Sends unsynced entries batch by batch. The first rejected or failed batch stops the run,
        /// and batches already accepted stay marked synced. Returns true when at least one batch
        /// went through.
        /// </summary>
        public async Task<bool> PushChecklistItems()
        {
            // Assessment entries that are pending are excluded from this push.
            var assessmentEntryIds = new HashSet<int>(_db.ChecklistItemEntries.Get(e => e.IsAssessment && (!e.IsSynced || e.ResendScheduled)).Select(e => e.Id));
            var dataToPush = _db.GetChecklistItemDataToSync().Where(d => !assessmentEntryIds.Contains(d.ChecklistItemEntryId)).ToList();
            if (!dataToPush.Any())
            {
                Logger.Info("No checklist items to synchronize");
                return false;
            }

            Logger.Info($"Pushing {dataToPush.Count} checklist item(s) in batches of {MaxPushBatchSize}");
            var totalPushed = 0;
            foreach (var batch in dataToPush.Partition(MaxPushBatchSize))
            {
                var syncData = batch.ToList();
                try
                {
                    if (!await _apiDataService.SaveChecklistItems(syncData))
                    {
                        Logger.Info("Push unsuccessful, will attempt again later");
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Failed while pushing checklist data: " + e.Message);
                    // Unauthorized responses propagate to the caller. Other errors end the run
                    // quietly, and the remaining entries stay unsynced for the next call.
                    if (e is ApiException ae && ae.StatusCode == HttpStatusCode.Unauthorized || e is UnauthorizedAccessException)
                        throw;
                    break;
                }

                // Entries are marked synced only once the server accepted their batch.
                var syncTime = _timeService.NetworkTime;
                var entryIds = syncData.Select(d => d.ChecklistItemEntryId).ToList();
                var entries = _db.ChecklistItemEntries.Get(e => entryIds.Contains(e.Id)).ToList();
                foreach (var entry in entries)
                {
                    entry.IsSynced = true;
                    entry.ResendScheduled = false;
                    entry.LastSyncedDateTime = syncTime;
                }
                // ResendScheduled is cleared along with IsSynced, so an entry queued by
                // ScheduleResends is sent only once.
                _db.ChecklistItemEntries.UpsertAll(entries, true);
                totalPushed += syncData.Count;
            }

            Logger.Info($"Pushed {totalPushed} checklist item(s)");
            return totalPushed > 0;
        }

        /// <summary>
        /// Uploads item photos and corrective images that have not reached the server yet. Each
        /// failure is logged and the loop moves on, so one bad file does not block the rest.
        /// </summary>
        public async Task UploadUnsynchronizedMedia()
        {
            var items = _db.ChecklistItems.Get(i => !i.IsAssessment && !i.IsMediaSynced && (i.PhotoPath != null || i.AddPhoto != null)).ToList();
            foreach (var item in items)
            {
                try
                {
                    await UploadItemMedia(item);
                }
                catch (Exception e)
                {
                    Logger.Error("Failed while uploading media item " + item.Name + ": " + e.Message);
                }
            }

            // Corrective images whose upload failed when they were taken are tried again.
            var images = _db.CorrectiveImages.Get(ci => !ci.IsUploaded && !ci.IsDelete && ci.QuestionStringId == null).ToList();
            foreach (var image in images)
            {
                try
                {
                    var key = MediaKey("corrective", image.ChecklistItemId.ToString(), image.LocalImagePath);
                    var mediaId = await _apiDataService.UploadMediaFile(image.LocalImagePath, key);
                    // An empty media id leaves the image marked not uploaded, so it is tried again
                    // on the next call.
                    if (string.IsNullOrEmpty(mediaId))
                        continue;
                    image.S3Key = mediaId;
                    image.IsUploaded = true;
                    _db.CorrectiveImages.Upsert(image);
                    // The item's latest entry is pushed again so the server learns of the newly
                    // uploaded image.
                    MarkEntryForResend(image.ChecklistItemId);
                }
                catch (Exception e)
                {
                    Logger.Error("Failed while uploading corrective image " + image.LocalImagePath + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Uploads the photo of one item, preferring PhotoPath over AddPhoto. The local paths are
        /// then replaced with the returned media id on both the item and its latest entry.
        /// </summary>
        private async Task UploadItemMedia(ChecklistItem item)
        {
            var entry = GetLastSavedChecklistEntry(item.Id);
            if (entry == null)
            {
                Logger.Error($"Unable to upload media for checklist item id: {item.Id}. Checklist entry is null!");
                return;
            }

            var photoPath = item.PhotoPath ?? item.AddPhoto;
            // N/A answers carry a marker instead of a file.
            if (photoPath == "USERSELECTEDNA")
                return;

            var mediaId = await _apiDataService.UploadMediaFile(photoPath, MediaKey("checklists", item.ChecklistId.ToString(), photoPath));
            if (string.IsNullOrEmpty(mediaId))
            {
                Logger.Error($"Unable to upload media file for photo path: {photoPath}.");
                return;
            }

            // The entry is sent again, now with the uploaded media id in place of the local path.
            if (item.Type == ChecklistItemType.Photo || item.Type == ChecklistItemType.Signature)
            {
                // For Photo and Signature items the value itself is the file, so the raw value
                // becomes the media id too.
                item.RawValue = mediaId;
                entry.RawValue = mediaId;
            }
            if (item.PhotoPath != null)
            {
                item.PhotoPath = mediaId;
                entry.PhotoPath = mediaId;
            }
            if (item.AddPhoto != null)
            {
                item.AddPhoto = mediaId;
                entry.AddPhoto = mediaId;
            }
            item.IsMediaSynced = true;
            entry.IsMediaSynced = true;
            // Clearing the flag makes the next push send the entry with the media id.
            entry.IsSynced = false;
            _db.ChecklistItems.Upsert(item);
            _db.ChecklistItemEntries.Upsert(entry);
        }

        /// <summary>
        /// Only an entry that was already synced is flipped back; an unsynced one is already
        /// queued.
        /// </summary>
        private void MarkEntryForResend(int checklistItemId)
        {
            var entry = GetLastSavedChecklistEntry(checklistItemId);
            if (entry == null || !entry.IsSynced)
                return;
            entry.IsSynced = false;
            _db.ChecklistItemEntries.Upsert(entry);
        }

        /// <summary>
        /// Builds the upload key from a date folder, the LocationId setting (0 when unset), the
        /// kind, the owner id, and the file name prefixed with a second-resolution timestamp.
        /// </summary>
        private string MediaKey(string kind, string owner, string localPath)
        {
            var now = _timeService.NetworkTime;
            var locationId = _settingsService.GetInt("LocationId", 0);
            return $"{now:yyyy/MM/dd}/{locationId}/{kind}/{owner}/{now:yyyyMMdd-HHmmss}_{Path.GetFileName(localPath)}";
        }

        /// <summary>
        /// Flags entries for resend rather than sending them; PushChecklistItems picks them up
        /// through their ResendScheduled flag and clears it. Assessment entries are left out.
        /// </summary>
        public void ScheduleResends(Dictionary<string, DateTime> resendSchedule)
        {
            // Both keys must be present; every checklist entry recorded since the start is sent again.
            if (resendSchedule?.ContainsKey("start") != true || resendSchedule?.ContainsKey("end") != true)
                return;

            var start = resendSchedule["start"];
            var entries = _db.ChecklistItemEntries.Get(e => !e.IsAssessment && e.EnteredDateTime >= start).ToList();
            if (!entries.Any())
            {
                Logger.Info("No entries found in this time period! Resend for checklists: " + start + " => aborted...");
                return;
            }

            Logger.Info($"Scheduling Resend for {entries.Count} checklist entries");
            foreach (var entry in entries)
                entry.ResendScheduled = true;
            _db.ChecklistItemEntries.UpsertAll(entries, true);
        }

        #endregion

        #region Images

        /// <summary>
        /// Refreshes list images in two passes: a whole zip pack when the server offers one, then
        /// single images still missing. Returns true when either pass wrote something.
        /// </summary>
        public async Task<bool> RefreshImagePack()
        {
            var folder = await _fileSystemService.GetChecklistImagePackFolder();
            var refreshed = false;

            // A whole pack, when the server offers a newer one than the stored hash names.
            var packHash = _settingsService.GetString(ChecklistImagePackHashKey);
            var packUrl = await _apiDataService.GetNewChecklistImagePackUrl(packHash);
            if (!string.IsNullOrEmpty(packUrl))
            {
                var pack = await _apiDataService.DownloadFile(packUrl);
                if (pack != null && pack.Length > 0)
                {
                    using (var archive = new ZipArchive(new MemoryStream(pack), ZipArchiveMode.Read))
                    {
                        // Entries with an empty Name are directory entries and are skipped. Files
                        // keep their relative paths inside the pack folder and overwrite existing
                        // copies.
                        foreach (var zipEntry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
                        {
                            var target = Path.Combine(folder.Path, zipEntry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            zipEntry.ExtractToFile(target, true);
                        }
                    }
                    _settingsService.AddOrUpdate(ChecklistImagePackHashKey, packUrl, string.Empty);
                    refreshed = true;
                }
            }

            // Single item images not yet on the device.
            var missing = _db.ListItemImages.Get(i => !i.IsDownloaded && !i.IsDelete).ToList();
            foreach (var image in missing)
            {
                try
                {
                    var s3Key = image.S3Key;
                    var itemDefinition = _db.ChecklistItemDefinitions.Get(d => d.ListItemImageS3Key == s3Key).FirstOrDefault();
                    // The item definition's ImageUrl is preferred; without a matching definition
                    // or URL, the key itself is passed to DownloadFile.
                    var bytes = await _apiDataService.DownloadFile(itemDefinition?.ImageUrl ?? s3Key);
                    // An empty download leaves the row marked not downloaded, so it is tried again
                    // on the next refresh.
                    if (bytes == null || bytes.Length == 0)
                        continue;

                    // Stored where the data entry views look for it: image id plus extension.
                    var target = Path.Combine(folder.Path, s3Key + (string.IsNullOrEmpty(image.Extension) ? ".jpeg" : image.Extension));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, bytes);

                    image.IsDownloaded = true;
                    image.IsUpdate = false;
                    image.UpdatedAt = _timeService.NetworkTime;
                    _db.ListItemImages.Upsert(image);
                    refreshed = true;
                }
                catch (Exception e)
                {
                    Logger.Error($"Failed to download checklist item image {image.S3Key}: {e.Message}");
                }
            }

            return refreshed;
        }

        #endregion

        #region Holidays

        /// <summary>
        /// All-day holidays sort as midnight, so they come before any timed holiday on the same
        /// day. Returns null when the day has none.
        /// </summary>
        public HolidayDefinition GetEarliestHolidayFor(DateTime dateToCheck)
        {
            return GetHolidays(dateToCheck).OrderBy(h => h.AllDay ? TimeSpan.Zero : h.StartTime).FirstOrDefault();
        }

        public IEnumerable<HolidayDefinition> GetHolidays(DateTime date)
        {
            // Compares dates only. Holidays whose StartDate does not parse never match.
            return _db.HolidayDefinitions.GetAll().Where(h => HolidayDate(h) == date.Date).ToList();
        }

        /// <summary>
        /// Parsed with the invariant culture; the time part of the stored value is dropped.
        /// </summary>
        private static DateTime? HolidayDate(HolidayDefinition holiday)
        {
            return DateTime.TryParse(holiday.StartDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date.Date
                : (DateTime?)null;
        }

        /// <summary>
        /// A holiday covers its whole day when it is all day, else from its start time on.
        /// </summary>
        private bool IsPausedByHoliday(DateTime start, Func<HolidayDefinition, bool> pauses)
        {
            // For example, a holiday starting at 14:00 pauses a list starting at 15:00 but not one
            // starting at 09:00. An all-day holiday pauses both.
            return GetHolidays(start).Any(h => pauses(h) && (h.AllDay || h.StartTime <= start.TimeOfDay));
        }

        /// <summary>
        /// Uses the interval's start for the list's date when it has an interval and that start is
        /// not null, else the bare StartDate.
        /// </summary>
        private static DateTime StartOf(Checklist checklist)
        {
            return checklist.Interval?.GetStartDate(checklist.StartDate) ?? checklist.StartDate;
        }

        #endregion

        #region Localization

        /// <summary>
        /// Fallback chain: the name in DataLocale, else the "en" name, else the stored Name. Names
        /// are looked up by the list's definition id.
        /// </summary>
        private void LocalizeChecklist(Checklist checklist)
        {
            var definitionId = checklist.DefinitionId;
            var names = _db.LocalChecklistNames.Get(n => n.ChecklistDefinitionId == definitionId).ToList();
            checklist.Name = names.FirstOrDefault(n => n.Locale == DataLocale)?.Value
                             ?? names.FirstOrDefault(n => n.Locale == "en")?.Value
                             ?? checklist.Name;
        }

        /// <summary>
        /// Name and description fall back on their own. For example, an item with a "fr" name but
        /// only an "en" description shows both, each in the locale found.
        /// </summary>
        private void LocalizeItem(ChecklistItem item)
        {
            var definitionId = item.DefinitionId;
            var names = _db.LocalChecklistItemNames.Get(n => n.ChecklistItemDefinitionId == definitionId).ToList();
            item.Name = names.FirstOrDefault(n => n.Locale == DataLocale)?.Value
                        ?? names.FirstOrDefault(n => n.Locale == "en")?.Value
                        ?? item.Name;

            var descriptions = _db.LocalChecklistItemDescriptions.Get(d => d.ChecklistItemDefinitionId == definitionId).ToList();
            item.Description = descriptions.FirstOrDefault(d => d.Locale == DataLocale)?.Value
                               ?? descriptions.FirstOrDefault(d => d.Locale == "en")?.Value
                               ?? item.Description;
        }

        #endregion
    }
}
