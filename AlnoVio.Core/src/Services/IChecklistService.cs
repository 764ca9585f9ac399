using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Event handlers are meant to run on the main thread, so dispatch UI updates there.
    /// </summary>
    public interface IChecklistService
    {
        /// <summary>
        ///     Should be run on the main thread.
        /// </summary>
        event ChecklistUpdated OnChecklistUpdated;

        /// <summary>
        ///     Should be run on the main thread.
        /// </summary>
        event ChecklistItemUpdated OnChecklistItemUpdated;

        /// <summary>
        /// These Dispatch methods raise the matching events for the given id.
        /// </summary>
        void DispatchChecklistUpdated(int checklistId);
        void DispatchChecklistItemUpdated(int checklistItemId);
        Checklist GetChecklist(int id);
        IList<Checklist> GetChecklists(bool excludeHolidays = false);
        /// <summary>
        /// The locale is "en" unless another is passed; the same default applies to the other
        /// localized getters.
        /// </summary>
        LocalChecklistName GetChecklistNameLocalized(int checklistDefinitionId, string locale = "en");
        LocalChecklistItemName GetChecklistItemNameLocalized(int checklistItemDefinitionId, string locale = "en");
        LocalChecklistCategoryName GetChecklistCategoryNameLocalized(string checklistCategoryId, string locale = "en");
        ChecklistCompletionStatus GetChecklistCompletionStatus(int intervalId);
        ChecklistItem GetChecklistItem(int id);
        IEnumerable<ChecklistItem> GetChecklistItems(int checklistId);
        /// <summary>
        /// Returns item metadata for the checklist, separate from GetChecklistItems.
        /// </summary>
        IEnumerable<ChecklistItem> GetChecklistItemsMeta(int checklistId);
        ChecklistItemEntry GetLastSavedChecklistEntry(int checklistItemId);
        IEnumerable<MultipleChoiceOption> GetMultipleChoiceOptions(int checklistItemId);
        IEnumerable<ChecklistItemCorrectiveAction> GetCorrectiveActions(int checklistItemDefinitionId);

        /// <summary>
        ///     Run after all required items are completed
        /// </summary>
        void SetCompleted(Checklist checklist);

        /// <summary>
        ///     Checks if it is marked as complete in the DB
        /// </summary>
        bool IsChecklistCompleted(int checklistId);

        /// <summary>
        ///     Return true if there are items waiting to be synced for the checklist.
        /// </summary>
        /// <returns>True if it needs sync</returns>
        bool IsChecklistSyncNeeded(int checklistId, bool requiredItemsOnly = true);

        /// <summary>
        ///     Call after IsValueValid returns true. Updates the value of the Checklist item in the DB. Can save the item as
        ///     incomplete (ie no value)
        /// </summary>
        /// <param name="value">Boolean, Int, String, Null all supported</param>
        /// <param name="isSynced">Mark the item as already synced to the server</param>
        /// <param name="isMediaSynced">Mark the photo of the item as already synced to the server</param>
        ChecklistItemEntry SetValue(ChecklistItem checklistItem, IChecklistValue value, DateTime? completedOn = null,
            bool isSynced = false, bool isMediaSynced = false);

        /// <summary>
        /// Both corrective action arguments are optional, so a null action can be saved.
        /// </summary>
        int SetCorrectiveAction(ChecklistItem checklistItem, ChecklistItemCorrectiveAction correctiveAction = null,
            string correctiveActionResponse = null);

        /// <summary>
        ///     Bump or correct retry count.
        /// </summary>
        void BumpRetryCount(ChecklistItem checklistItem, IChecklistValue newValue);

        void SaveChecklistDefinition(ChecklistDefinition definition);
        /// <summary>
        /// With force true the checklists are created even if they already exist. If date is null
        /// the implementation picks the date.
        /// </summary>
        bool CreateChecklists(DateTime? date = null, bool force = false);
        /// <summary>
        /// dayThreshold is a number of days; the return value is how many were purged.
        /// </summary>
        int PurgeOldChecklists(int dayThreshold);
        Task<bool> IsChecklistDefinitionUpdateNeeded();
        Task<bool> PullChecklistDefinitions();
        Task<bool> PushChecklistItems();
        Task UploadUnsynchronizedMedia();
        Task<bool> RefreshImagePack();
        /// <summary>
        /// Takes the schedule returned by IApiDataService.CheckResendSchedule.
        /// </summary>
        void ScheduleResends(Dictionary<string, DateTime> resendSchedule);
        HolidayDefinition GetEarliestHolidayFor(DateTime dateToCheck);
        IEnumerable<HolidayDefinition> GetHolidays(DateTime date);
    }
}
