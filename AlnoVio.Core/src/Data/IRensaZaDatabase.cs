/*
 * Aggregates one repository per stored entity type on top of IDatabase, adds a full data wipe and
 * exposes two queries for item data awaiting sync. IRepository constrains each entity to a class
 * with a parameterless constructor that implements IEntity, so every type listed here needs an int
 * Id.
 */
using System.Collections.Generic;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;
using AlnoVio.Core.Models.Message;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Data
{
    public interface IRensaZaDatabase : IDatabase
    {
        /// <summary>
        /// Checklist, checklist item and interval repositories sit alongside matching definition
        /// repositories, with a separate schedule repository for intervals.
        /// </summary>
        IRepository<Checklist> Checklists { get; }
        IRepository<ChecklistItem> ChecklistItems { get; }
        IRepository<ChecklistInterval> ChecklistIntervals { get; }
        IRepository<ChecklistItemEntry> ChecklistItemEntries { get; }
        IRepository<ChecklistDefinition> ChecklistDefinitions { get; }
        IRepository<ChecklistItemDefinition> ChecklistItemDefinitions { get; }
        IRepository<ChecklistIntervalSchedule> ChecklistIntervalSchedules { get; }
        IRepository<ChecklistItemCorrectiveAction> CorrectiveActions { get; }
        IRepository<ChecklistIntervalDefinition> ChecklistIntervalDefinitions { get; }
        IRepository<ChecklistItemCorrectiveActionDefinition> CorrectiveActionDefinitions { get; }
        IRepository<MultipleChoiceOption> MultipleChoiceOptions { get; }
        /// <summary>
        /// The Local repositories hold per-item name and description records for checklists,
        /// categories, items, multiple choice options, corrective actions and timed logs.
        /// </summary>
        IRepository<LocalChecklistName> LocalChecklistNames { get; }
        IRepository<LocalChecklistCategoryName> LocalChecklistCategories { get; }
        IRepository<LocalChecklistItemName> LocalChecklistItemNames { get; }
        IRepository<LocalMultipleChoiceName> LocalMultipleChoiceNames { get; }
        IRepository<LocalChecklistItemDescription> LocalChecklistItemDescriptions { get; }
        /// <summary>
        /// Unlike most repositories here, this one also has a setter, so it can be replaced after
        /// construction.
        /// </summary>
        IRepository<LocalChecklistItemCorrectiveActionDescription> LocalChecklistItemCorrectiveActionDescriptions { get; set; }
        IRepository<TimedLogTask> TimedLogTasks { get; }
        IRepository<TimedLogDefinition> TimedLogDefinitions { get; }
        IRepository<TimedLogTaskDefinition> TimedLogTaskDefinitions { get; }
        IRepository<LocalTimedLogName> LocalTimedLogNames { get; }
        IRepository<TaskEntry> TaskEntries { get; }
        IRepository<TaskImage> TaskImages { get; }
        IRepository<TaskResponseEntry> TaskResponseEntries { get; }
        IRepository<TaskResponseImage> TaskResponseImages { get; }
        IRepository<CorrectiveImage> CorrectiveImages { get; }
        IRepository<TaskDefinition> TaskDefinitions { get; }
        IRepository<TaskResponseDefinition> TaskResponseDefinitions { get; }
        IRepository<ClientMessageDefinition> ClientMessageDefinitions { get; }
        IRepository<ClientMessageEntry> ClientMessageEntries { get; }
        /// <summary>
        /// The CustomerInfo and DatabaseVersionInfo repositories share their entity's name, so the
        /// property name and type name read the same.
        /// </summary>
        IRepository<CustomerInfo> CustomerInfo { get; }
        IRepository<DatabaseVersionInfo> DatabaseVersionInfo { get; }
        IRepository<GlobalListConfiguration> GlobalListConfigurations { get; }
        IRepository<ChecklistCompletionStatus> ChecklistCompletionStatus { get; }
        IRepository<HolidayDefinition> HolidayDefinitions { get; }
        IRepository<SensorAlertData> SensorAlerts { get; }
        IRepository<ListItemImage> ListItemImages { get; }
        IRepository<ListItemImage> AssessmentItemImages { get; }
        /// <summary>
        /// Assessment data has its own group: assessments, categories, locations, employees and
        /// their locations, completion and location status, and an alias dictionary.
        /// </summary>
        IRepository<Assessment> Assessments { get;  }
        IRepository<AssessmentCategory> AssessmentCategories { get;  }
        IRepository<AssessmentLocation> AssessmentLocations { get; }
        IRepository<AssessmentEmployee> AssessmentEmployees { get; }
        IRepository<EmployeeLocation> EmployeeLocations { get; }
        IRepository<AssessmentCompletionStatus> AssessmentCompletionStatus { get; }
        IRepository<AssessmentLocationStatus> AssessmentLocationStatus { get; }
        /// <summary>
        /// AssessmentAliasDictionary and RetryRecords are settable, like
        /// LocalChecklistItemCorrectiveActionDescriptions.
        /// </summary>
        IRepository<AssessmentDictionary> AssessmentAliasDictionary { get; set; }
        IRepository<RetryRecord> RetryRecords { get; set; }

        void ClearAllData();
        /// <summary>
        /// Checklist item sync data takes no arguments, while assessment item sync data is filtered
        /// by organization string id.
        /// </summary>
        IEnumerable<ChecklistItemSyncData> GetChecklistItemDataToSync();
        IEnumerable<ChecklistItemSyncData> GetAssessmentItemDataToSync(string orgStringId);
    }
}
