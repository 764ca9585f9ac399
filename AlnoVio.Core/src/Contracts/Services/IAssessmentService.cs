/*
 * Declares the assessment contract. Two events with matching Dispatch methods announce changes by
 * integer id. Task-returning pull and push methods move assessments, locations, store status,
 * items and media, and each returns a bool through its task except the media upload. Synchronous
 * methods record answers, corrective actions and progress, and query items, categories, locations,
 * employees and summaries. Most of them are keyed by string ids for the assessment, the
 * organization and the category, so the same string pair must be carried from one call to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Models.Assessment;

namespace AlnoVio.Core.Contracts.Services
{
    public interface IAssessmentService
    {
        event AssessmentUpdated OnAssessmentUpdated;
        event AssessmentLocationUpdated OnAssessmentLocationUpdated;

        /// <summary>
        /// Each Dispatch method takes only the integer id of the changed record, so a caller needs
        /// nothing more than that id to raise a notification.
        /// </summary>
        void DispatchAssessmentUpdated(int assessmentId);
        void DispatchAssessmentLocationUpdated(int assessmentLocationId);
        void DispatchChecklistItemUpdated(int checklistItemId);

        Task<bool> IsAssessmentUpdateNeeded();
        /// <summary>
        /// force is optional and false by default, so callers that leave it out get the non-forced
        /// pull.
        /// </summary>
        Task<bool> PullAssessments(bool force = false);
        /// <summary>
        /// Pushes are scoped by organization string id, the same key that
        /// IRensaZaDatabase.GetAssessmentItemDataToSync takes.
        /// </summary>
        Task<bool> PushAssessmentItems(string orgStringId);
        Task<bool> PullAssessmentLocations(string mobileAssessmentIdString);
        Task<bool> PullStoreStatus(Assessment assessment);
        Task UploadUnsynchronizedMedia();

        //Set assessment item answer
        ChecklistItemEntry SetValue(ChecklistItem assessmentItem, IChecklistValue value, string orgString, DateTime? completedOn = null, bool isSynced = false, bool isMediaSynced = false, string modStart = null);
        /// <summary>
        /// The caller supplies the current time and both modStart and modEnd strings, so the
        /// timestamps come from the caller and not from the implementation's clock.
        /// </summary>
        void UpdateAssessmentProgress(string assessmentStringId, string orgString, DateTime now, string modStart, string modEnd, bool isFinal);
        void UpdateNoteOnQuestionEntry(ChecklistItemEntry itemEntry, IChecklistValue checklist);
        void UpdatePhotoOnQuestionEntry(ChecklistItemEntry itemEntry, IChecklistValue checklist, string photoPath);

        /// <summary>
        /// Every parameter after assessmentItem is optional and defaults to null or false, so the
        /// method can be called with just the item.
        /// </summary>
        int SetCorrectiveAction(ChecklistItem assessmentItem, ChecklistItemCorrectiveAction correctiveAction = null, string correctiveActionIds = null, string optionsSelected = null, bool CorrectedOnLocation = false);
        void CreateLocations(string assessmentStringId);
        //create or update are handles in the method itself, this is fine because there will always be a different id
        //and only overwritten if the definition changed
        bool CreateAssessments(DateTime? date);
        void CreateAssessmentItemsByLocation(string orgString, string assessmentStringId);

        //Workflow Function
        void SetCompleted(Assessment assessment);
        void BumpRetryCount(ChecklistItem assessmentItem);
        void SaveAssessment(Assessment newDefinition);
        /// <summary>
        /// Unlike SaveAssessment, this takes a whole list of definitions together with a hash
        /// string.
        /// </summary>
        void SaveAssessments(IList<Assessment> definitions, string hash);
        AssessmentCompletionStatus GetAssessmentCompletionStatus(string assessmentStringId, string orgString);
        AssessmentLocationStatus GetAssessmentLocationStatus(string assessmentStringId, string orgString);
        /// <summary>
        /// requiredItemsOnly defaults to true, so a call without it asks only about required items.
        /// </summary>
        bool IsAssessmentSyncNeeded(string assessmentStringId, bool requiredItemsOnly = true);
        bool HasCorrectiveImages(ChecklistItem item, string organization, string assessment);

        //Get Function
        IList<Assessment> GetAssessments();
        Assessment GetAssessment(int id);
        Assessment GetAssessmentByString(string assessmentString);
        /// <summary>
        /// The isDraftSummary flag selects which saved entry is looked up for the same item id.
        /// </summary>
        ChecklistItemEntry GetLastSavedAssessmentEntry(int assessmentItemId, bool isDraftSummary);
        int GetAssessmentItemCount(string assessmentStringId);
        int GetAssessmentItemCountByCategory(string assessmentStringId, string categoryStringId);
        int GetAssessmentCompletedCountByCategory(string assessmentStringId, string orgStringId, string categoryId);
        ChecklistItem GetAssessmentItem(int id, string assessmentStringId, string orgString);
        ChecklistItemEntry GetAssessmentItemEntry(string questionStringId, string assessmentStringId, string orgString);
        IList<ChecklistItem> GetAssessmentItems(string orgString, string assessmentStringId);
        /// <summary>
        /// GetAssessmentItems takes orgString first and assessmentStringId second. All three
        /// arguments are strings, so swapping them still compiles.
        /// </summary>
        IList<ChecklistItem> GetAssessmentItems(string orgString, string assessmentStringId, string categorystringId);
        /// <summary>
        /// This two-argument overload has no organization id; its first string is the assessment id
        /// and its second the category id.
        /// </summary>
        IList<ChecklistItem> GetAssessmentItemsByCategory(string assessmentId, string categoryId);
        IList<ChecklistItem> GetAssessmentItemsByCategory(string orgStringId, string assessmentId, string categoryId);
        IEnumerable<ChecklistItemCorrectiveAction> GetCorrectiveActions(int assessmentItemDefinitionId);
        IEnumerable<MultipleChoiceOption> GetMultipleChoiceOptions(int assessmentItemId);
        AssessmentLocation GetLocation(string orgString);


        // Summary related functions
        IList<ChecklistItem> GetAssessmentSummaryDraft(string assessmentStringId, string orgString);
        /// <summary>
        /// The draft summary queries take the assessment id first and the organization second, the
        /// reverse of GetAssessmentItems.
        /// </summary>
        IList<ChecklistItem> GetAssessmentSummaryDraftSkipped(string assessmentStringId, string orgString);
        IList<ChecklistItem> GetAssessmentSummaryDraftYes(string assessmentStringId, string orgString);
        IList<ChecklistItem> GetAssessmentSummaryDraftNo(string assessmentStringId, string orgString);
        IList<ChecklistItem> GetAssessmentSummaryDraftNA(string assessmentStringId, string orgString);
        IList<AssessmentLocation> GetAssessmentLocations(string mobileAssessmentIdString);
        IList<AssessmentCategory> GetAssessmentCategories(string assessmentStringId);
        AssessmentCategory GetAssessmentCategory(string assessmentStringId, string categoryStringId);
        string GetAssessmentCategoryName(string categoryStringId);
        IList<AssessmentEmployee>  GetAssessmentEmployeesByLocation(string orgString);
        string GetAlias(AliasKey source);
        /// <summary>
        /// Takes the same item, organization and assessment arguments as HasCorrectiveImages.
        /// </summary>
        IList<CorrectiveImage> GetCorrectiveImages(ChecklistItem item, string organization, string assessment);
    }
}
