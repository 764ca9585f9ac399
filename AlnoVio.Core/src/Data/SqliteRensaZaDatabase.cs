/*
 * Binds the shared main SQLite connection, builds a repository for each stored entity type and
 * exposes them as properties. It adds a whole-database wipe and two queries that turn pending
 * ChecklistItemEntry rows into ChecklistItemSyncData payloads. Each repository constructor creates
 * its table on that connection, so constructing this class prepares every table. The sync queries
 * read entries through ChecklistItemEntries and look up related ChecklistItem, Assessment,
 * CorrectiveImage and RetryRecord rows through the other repositories. They return an in-memory
 * list and write nothing back.
 */
using AlnoVio.Core.Models;
using AlnoVio.Core.Utility;
using AlnoVio.Logging;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using AlnoVio.Core.Data.Repositories;
using AlnoVio.Core.Models.Message;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Data
{
    public class SqliteRensaZaDatabase : SqliteDatabase, IRensaZaDatabase
    {
        /// <summary>
        /// Every repository receives this instance as its IDatabase, so all of them share one
        /// connection and one LockHandle. Checklists and ChecklistItems use their own repository
        /// subclasses. Every other table uses the generic Repository&lt;T&gt;, whose InitEntity
        /// returns rows unchanged.
        /// </summary>
        public SqliteRensaZaDatabase()
        {
            // This must come before any repository is built, because each Repository constructor
            // immediately calls DB.Connection.CreateTable. Moving it lower would run CreateTable
            // before the main connection is assigned.
            Connection = DatabaseConnections.Connection;
            Checklists = new ChecklistRepository(this);
            ChecklistItems = new ChecklistItemRepository(this);
            ChecklistItemEntries = new Repository<ChecklistItemEntry>(this);
            ChecklistDefinitions = new Repository<ChecklistDefinition>(this);
            ChecklistItemDefinitions = new Repository<ChecklistItemDefinition>(this);
            ChecklistIntervals = new Repository<ChecklistInterval>(this);
            ChecklistIntervalDefinitions = new Repository<ChecklistIntervalDefinition>(this);
            CorrectiveActions = new Repository<ChecklistItemCorrectiveAction>(this);
            CorrectiveActionDefinitions = new Repository<ChecklistItemCorrectiveActionDefinition>(this);
            CustomerInfo = new Repository<CustomerInfo>(this);
            MultipleChoiceOptions = new Repository<MultipleChoiceOption>(this);
            ChecklistIntervalSchedules = new Repository<ChecklistIntervalSchedule>(this);
            LocalChecklistNames = new Repository<LocalChecklistName>(this);
            LocalChecklistCategories = new Repository<LocalChecklistCategoryName>(this);
            LocalChecklistItemNames = new Repository<LocalChecklistItemName>(this);
            LocalChecklistItemDescriptions = new Repository<LocalChecklistItemDescription>(this);
            LocalMultipleChoiceNames = new Repository<LocalMultipleChoiceName>(this);
            LocalChecklistItemCorrectiveActionDescriptions =
                new Repository<LocalChecklistItemCorrectiveActionDescription>(this);
            GlobalListConfigurations = new Repository<GlobalListConfiguration>(this);
            TimedLogTasks = new Repository<TimedLogTask>(this);
            TimedLogDefinitions = new Repository<TimedLogDefinition>(this);
            TimedLogTaskDefinitions = new Repository<TimedLogTaskDefinition>(this);
            LocalTimedLogNames = new Repository<LocalTimedLogName>(this);
            // The version table is created like the others but is not in ClearAllData's list, so
            // its rows outlive a wipe.
            DatabaseVersionInfo = new Repository<Data.DatabaseVersionInfo>(this);
            ChecklistCompletionStatus = new Repository<ChecklistCompletionStatus>(this);

            ListItemImages = new Repository<ListItemImage>(this);
            TaskEntries = new Repository<TaskEntry>(this);
            TaskImages = new Repository<TaskImage>(this);
            TaskResponseEntries = new Repository<TaskResponseEntry>(this);
            TaskResponseImages = new Repository<TaskResponseImage>(this);
            CorrectiveImages = new Repository<CorrectiveImage>(this);
            TaskDefinitions = new Repository<TaskDefinition>(this);
            TaskResponseDefinitions = new Repository<TaskResponseDefinition>(this);

            ClientMessageDefinitions = new Repository<ClientMessageDefinition>(this);
            ClientMessageEntries = new Repository<ClientMessageEntry>(this);

            //Assessments
            Assessments = new Repository<Models.Assessment.Assessment>(this);
            AssessmentCategories = new Repository<AssessmentCategory>(this);
            AssessmentLocations = new Repository<AssessmentLocation>(this);
            AssessmentEmployees = new Repository<AssessmentEmployee>(this);
            EmployeeLocations = new Repository<EmployeeLocation>(this);
            AssessmentCompletionStatus = new Repository<AssessmentCompletionStatus>(this);
            AssessmentLocationStatus = new Repository<AssessmentLocationStatus>(this);
            AssessmentAliasDictionary = new Repository<AssessmentDictionary>(this);

            HolidayDefinitions = new Repository<HolidayDefinition>(this);
            SensorAlerts = new Repository<SensorAlertData>(this);
            // GetChecklistItemDataToSync reads RetryRecords, matching them to entries by
            // ExternalItemId.
            RetryRecords = new Repository<RetryRecord>(this);
        }

        public IRepository<Checklist> Checklists { get; set; }
        public IRepository<ChecklistItem> ChecklistItems { get; set; }
        public IRepository<ChecklistItemEntry> ChecklistItemEntries { get; set; }
        public IRepository<ChecklistDefinition> ChecklistDefinitions { get; set; }
        public IRepository<ChecklistItemDefinition> ChecklistItemDefinitions { get; set; }
        public IRepository<ChecklistInterval> ChecklistIntervals { get; set; }
        public IRepository<ChecklistIntervalDefinition> ChecklistIntervalDefinitions { get; set; }
        public IRepository<ChecklistItemCorrectiveAction> CorrectiveActions { get; set; }
        public IRepository<ChecklistItemCorrectiveActionDefinition> CorrectiveActionDefinitions { get; set; }
        public IRepository<CustomerInfo> CustomerInfo { get; set; }
        public IRepository<GlobalListConfiguration>  GlobalListConfigurations { get; set; }
        public IRepository<MultipleChoiceOption> MultipleChoiceOptions { get; set; }

        public IRepository<TimedLogTask> TimedLogTasks { get; set; }
        public IRepository<TimedLogDefinition> TimedLogDefinitions { get; set; }
        public IRepository<TimedLogTaskDefinition> TimedLogTaskDefinitions { get; set; }
        public IRepository<LocalTimedLogName> LocalTimedLogNames { get; set; }

        public IRepository<ChecklistIntervalSchedule> ChecklistIntervalSchedules { get; set; }

        public IRepository<LocalChecklistName> LocalChecklistNames { get; set; }
        /// <summary>
        /// This property is get-only, unlike its neighbours, so it can be assigned only in the
        /// constructor.
        /// </summary>
        public IRepository<LocalChecklistCategoryName> LocalChecklistCategories { get; }
        public IRepository<LocalChecklistItemName> LocalChecklistItemNames { get; set; }
        public IRepository<LocalChecklistItemDescription> LocalChecklistItemDescriptions { get; set; }
        public IRepository<LocalMultipleChoiceName> LocalMultipleChoiceNames { get; set; }
        public IRepository<LocalChecklistItemCorrectiveActionDescription> LocalChecklistItemCorrectiveActionDescriptions { get; set; }
        public IRepository<DatabaseVersionInfo> DatabaseVersionInfo { get; set; }
        public IRepository<ChecklistCompletionStatus> ChecklistCompletionStatus { get; set; }

        public IRepository<ListItemImage> ListItemImages { get; set; }
        public IRepository<TaskEntry> TaskEntries { get; set; }
        public IRepository<TaskImage> TaskImages { get; set; }
        public IRepository<TaskResponseEntry> TaskResponseEntries { get; set; }
        public IRepository<TaskResponseImage> TaskResponseImages { get; set; }
        public IRepository<CorrectiveImage> CorrectiveImages { get; set; }

        public IRepository<TaskDefinition> TaskDefinitions { get; set; }
        public IRepository<TaskResponseDefinition> TaskResponseDefinitions { get; set; }

        public IRepository<ClientMessageDefinition> ClientMessageDefinitions { get; set; }
        public IRepository<ClientMessageEntry> ClientMessageEntries { get; set; }
        public IRepository<AlnoVio.Core.Models.ListItemImage> AssessmentItemImages { get; set; }

        //Assessments
        public IRepository<Models.Assessment.Assessment> Assessments { get; set; }

        public IRepository<AssessmentCategory> AssessmentCategories { get; set; }

        public IRepository<AssessmentLocation> AssessmentLocations { get; set; }

        public IRepository<AssessmentEmployee> AssessmentEmployees { get; set; }

        public IRepository<EmployeeLocation> EmployeeLocations { get; set; }

        public IRepository<AssessmentCompletionStatus> AssessmentCompletionStatus { get; set; }

        public IRepository<AssessmentLocationStatus> AssessmentLocationStatus { get; set; }

        public IRepository<AssessmentDictionary> AssessmentAliasDictionary { get; set; }

        public IRepository<RetryRecord> RetryRecords { get; set; }

        public IRepository<HolidayDefinition> HolidayDefinitions { get; set; }
        public IRepository<SensorAlertData> SensorAlerts { get; set; }

        /// <summary>
        /// Deletes every row from each listed repository inside one RunInTransaction call and logs
        /// the summed row count. DatabaseVersionInfo is the only constructor-built repository left
        /// out, so version rows survive. A newly added repository is not cleared unless a DeleteAll
        /// line for it is added here.
        /// </summary>
        public void ClearAllData()
        {
            Logger.Info("Clearing all DB data");
            RunInTransaction(() =>
            {
                // Each DeleteAll returns the rows it removed, so count is the total across tables
                // and is used only for the log line. For example, 3 customer rows plus 40 entries
                // logs 43.
                var count = 0;
                count += CustomerInfo.DeleteAll();

                count += GlobalListConfigurations.DeleteAll();
                count += CorrectiveActions.DeleteAll();
                count += ChecklistItemEntries.DeleteAll();
                count += ChecklistItems.DeleteAll();
                count += ChecklistIntervals.DeleteAll();
                count += Checklists.DeleteAll();
                count += CorrectiveActionDefinitions.DeleteAll();
                count += ChecklistItemDefinitions.DeleteAll();
                count += ChecklistIntervalDefinitions.DeleteAll();
                count += ChecklistDefinitions.DeleteAll();
                count += ChecklistIntervalSchedules.DeleteAll();
                count += LocalChecklistNames.DeleteAll();
                count += LocalChecklistCategories.DeleteAll();
                count += LocalChecklistItemNames.DeleteAll();
                count += LocalChecklistItemDescriptions.DeleteAll();
                count += LocalMultipleChoiceNames.DeleteAll();
                count += LocalChecklistItemCorrectiveActionDescriptions.DeleteAll();

                count += TimedLogTasks.DeleteAll();
                count += TimedLogDefinitions.DeleteAll();
                count += TimedLogTaskDefinitions.DeleteAll();
                count += LocalTimedLogNames.DeleteAll();

                count += ChecklistCompletionStatus.DeleteAll();

                count += ListItemImages.DeleteAll();
                count += TaskEntries.DeleteAll();
                count += TaskImages.DeleteAll();
                count += TaskResponseEntries.DeleteAll();
                count += TaskResponseImages.DeleteAll();
                count += CorrectiveImages.DeleteAll();
                count += TaskDefinitions.DeleteAll();
                count += TaskResponseDefinitions.DeleteAll();

                count += ClientMessageDefinitions.DeleteAll();
                count += ClientMessageEntries.DeleteAll();

                count += Assessments.DeleteAll();
                count += AssessmentCategories.DeleteAll();
                count += AssessmentLocations.DeleteAll();
                count += AssessmentCompletionStatus.DeleteAll();
                count += AssessmentEmployees.DeleteAll();
                count += EmployeeLocations.DeleteAll();
                count += AssessmentLocationStatus.DeleteAll();
                count += AssessmentAliasDictionary.DeleteAll();
                count += MultipleChoiceOptions.DeleteAll();

                count += RetryRecords.DeleteAll();
                count += HolidayDefinitions.DeleteAll();
                count += SensorAlerts.DeleteAll();

                // This line is logged inside the action, so it appears only if none of the
                // DeleteAll calls above threw.
                Logger.Info($"Deleted {count} total entities");
            });
        }
  
        #region Checklist Item Sync Related
        /// <summary>
        /// Collects every ChecklistItemEntry that is unsynced or marked for resend and turns each
        /// one into a ChecklistItemSyncData. An entry is dropped when it lacks a checklist id and
        /// its ChecklistItem can't be found. The entries are loaded in full, split with
        /// Partition(900) and handled block by block. Each entry costs two extra queries, for
        /// images and retry records, plus one more when its checklist id is missing.
        /// </summary>
        public IEnumerable<ChecklistItemSyncData> GetChecklistItemDataToSync()
        {
            var checklistItemSyncData = new List<ChecklistItemSyncData>();
            // The expression form lets ChecklistItemEntries.Get turn the filter into SQL instead
            // of loading the whole table.
            Expression<Func<ChecklistItemEntry, bool>> predicate = (e => !e.IsSynced || e.ResendScheduled);
            
            // ToList runs the filtered query once, so the lazy Get result is not queried again
            // while it is partitioned.
            var paritions = ChecklistItemEntries.Get(predicate).ToList().Partition(900);
            foreach (var block in paritions)
            {
                // Select is lazy here, so the lambda runs once per entry only when AddRange
                // enumerates it below.
                var newChecklistItemSyncData = block.Select(entry =>
                {
                    // A ChecklistId of 0 or less means the entry doesn't carry its parent keys
                    // yet, so they are copied from its ChecklistItem. The copies exist only in
                    // this in-memory entry and the payload. Nothing is upserted, so the row keeps
                    // its old ChecklistId and this lookup repeats on the next call.
                    if (entry.ChecklistId <= 0)
                    {
                        var checklistItem = ChecklistItems.Get(entry.ChecklistItemId);
                        // Returning null drops the entry at the Where below. When ChecklistId is
                        // set the item is never looked up, so such entries are kept even if their
                        // item is gone.
                        if (checklistItem == null)
                            return null;
                        entry.ChecklistId = checklistItem.ChecklistId;
                        entry.ExternalChecklistItemId = checklistItem.ExternalId;
                        entry.ExternalIntervalId = checklistItem.ExternalIntervalId;
                    }

                    // Images are matched by the entry's local ChecklistItemId. Retry records are
                    // matched by RetryRecord.ExternalItemId against that same local id. Both
                    // queries are lazy and are materialized by ToList in the initializer.
                    var correctiveImages = CorrectiveImages.Get(ci => ci.ChecklistItemId == entry.ChecklistItemId);
                    var retryRecords = RetryRecords.Get(rr => rr.ExternalItemId == entry.ChecklistItemId);
                    
                    // PhotoPath falls back to AddPhoto when it is null, TextValue comes from
                    // AddText, and IsResend copies ResendScheduled.
                    return new ChecklistItemSyncData()
                    {
                        ChecklistId = entry.ChecklistId,
                        ChecklistItemEntryId = entry.Id,
                        ChecklistItemId = entry.ChecklistItemId,
                        ExternalIntervalId = entry.ExternalIntervalId,
                        ExternalItemId = entry.ExternalChecklistItemId,
                        RawValue = entry.RawValue,
                        PhotoPath = entry.PhotoPath ?? entry.AddPhoto,
                        TextValue = entry.AddText,
                        EnteredDateTime = entry.EnteredDateTime,
                        EnteredDateTimeUTC = entry.EnteredDateTimeUTC,
                        CorrectiveActionResponse = entry.CorrectiveActionResponse,
                        SelectedCorrectiveActionExternalId = entry.SelectedCorrectiveActionExternalId,
                        VersionId = entry.VersionId,
                        UniqueChecklistKey = entry.UniqueChecklistKey,
                        IsResend = entry.ResendScheduled,
                        RetryRecords = retryRecords?.ToList(),
                        CorrectiveImages = correctiveImages?.ToList()
                    };
                });

                // Where removes the nulls left by missing items. For example, a block of 3
                // entries, one of which lacks both a ChecklistId and its ChecklistItem, adds 2
                // payloads.
                checklistItemSyncData.AddRange(newChecklistItemSyncData.Where(x => x != null));
            }

            return checklistItemSyncData;
        }

        /// <summary>
        /// Same shape as GetChecklistItemDataToSync, but for assessment entries: only unsynced rows
        /// with IsAssessment true, optionally limited to one OrganizationString. ResendScheduled is
        /// not considered here. The payload adds question, category, location and
        /// corrective-comment fields but carries no retry records or resend flag.
        /// </summary>
        public IEnumerable<ChecklistItemSyncData> GetAssessmentItemDataToSync(string orgStringId)
        {
            var assessmentItemSyncData = new List<ChecklistItemSyncData>();

            Expression<Func<ChecklistItemEntry, bool>> predicate;
            // A null or empty orgStringId means no organization filter, so entries from every
            // organization are returned.
            if (!string.IsNullOrEmpty(orgStringId))
            {
                predicate = (e => !e.IsSynced && e.IsAssessment == true && e.OrganizationString == orgStringId);
            }
            else
            {
                predicate = (e => !e.IsSynced && e.IsAssessment == true);
            }

            var paritions = ChecklistItemEntries.Get(predicate).ToList().Partition(900);
            foreach (var block in paritions)
            {
                var newAssessmentItemSyncData = block.Select(entry =>
                {
                    // Unlike the checklist query, the ChecklistItem is always fetched, because its
                    // AssessmentStringId, QuestionStringId and Organization feed the lookups
                    // below. An entry whose item is missing is dropped even when its ChecklistId
                    // is set.
                    var item = ChecklistItems.Get(entry.ChecklistItemId);
                    if (item == null)
                        return null;
                    // Backfills the parent keys as in the checklist query, again only in memory.
                    if (entry.ChecklistId <= 0)
                    {
                        entry.ChecklistId = item.ChecklistId;
                        entry.ExternalChecklistItemId = item.ExternalId;
                        entry.ExternalIntervalId = item.ExternalIntervalId;
                    }

                    // FirstOrDefault yields one match or null. When it is null, the payload falls
                    // back to the item's own AssessmentStringId.
                    var assessment = Assessments.Get(i => i.AssessmentStringId == item.AssessmentStringId).FirstOrDefault();

                    // Corrective images are matched by question and location rather than by
                    // checklist item id. An image counts when its QuestionStringId equals the
                    // item's and its Location equals the item's Organization.
                    var correctiveImages = CorrectiveImages.Get(i =>
                        i.QuestionStringId == item.QuestionStringId && i.Location == item.Organization)?.ToList();

                    // SelectedCommonIssues is taken from the entry's SelectedCommonIssuesEntry,
                    // and PhotoPath again falls back to AddPhoto.
                    return new ChecklistItemSyncData()
                    {
                        AssessmentStringId = assessment?.AssessmentStringId ?? item.AssessmentStringId,
                        QuestionString = entry.QuestionString,
                        CorrectedOnLocation = entry.CorrectedOnLocation,
                        CategoryId = entry.CategoryId,
                        LocationId = entry.LocationId,
                        OrganizationString = entry.OrganizationString,
                        QuestionType = entry.QuestionType,
                        ChecklistId = entry.ChecklistId,
                        ChecklistItemEntryId = entry.Id,
                        ChecklistItemId = entry.ChecklistItemId,
                        ExternalIntervalId = entry.ExternalIntervalId,
                        ExternalItemId = entry.ExternalChecklistItemId,
                        RawValue = entry.RawValue,
                        PhotoPath = entry.PhotoPath ?? entry.AddPhoto,
                        TextValue = entry.AddText,
                        EnteredDateTime = entry.EnteredDateTime,
                        EnteredDateTimeUTC = entry.EnteredDateTimeUTC,
                        SelectedCommonIssues = entry.SelectedCommonIssuesEntry,
                        CorrectiveActionResponse = entry.CorrectiveActionResponse,
                        CorrectiveImages = correctiveImages,
                        CorrectiveComment = entry.CorrectiveComment,
                        SelectedCorrectiveActionExternalId = entry.SelectedCorrectiveActionExternalId,
                        VersionId = entry.VersionId
                    };
                });

                // Nulls from missing items are filtered out, as in the checklist query.
                assessmentItemSyncData.AddRange(newAssessmentItemSyncData.Where(x => x != null));
            }

            return assessmentItemSyncData;
        }
        #endregion
    }
}
