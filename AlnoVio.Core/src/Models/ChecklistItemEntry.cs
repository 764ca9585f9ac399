using System;
using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Represents an entry created for a specific checklist item.
    /// </summary>
    public class ChecklistItemEntry : EntityBase
    {
        /// <summary>
        /// Gets or sets the checklist item identifier.
        /// </summary>
        /// <value>The checklist item ID.</value>
        [Indexed]
        public int ChecklistItemId { get; set; }
        /// <summary>
        /// Gets or sets the checklist item instance external ID.
        /// </summary>
		public string ExternalChecklistItemId {get; set;}

        /// <summary>
        /// Gets or sets the checklist instance identifier.
        /// </summary>
        /// <value>The checklist instance identifier.</value>
        [Indexed]
        public int ChecklistId { get; set; }

        /// <summary>
        /// Gets or sets the external interval ID.
        /// </summary>
		public string ExternalIntervalId {get; set;}
        /// <summary>
        /// Gets or sets the version identifier.
        /// </summary>
        /// <value>The version identifier.</value>
        public int VersionId { get; set; }

        /// <summary>
        /// Gets or sets the unique checklist key (place holder for Audit Detail ID).
        /// </summary>
        /// <value>The unique checklist key.</value>
        public string UniqueChecklistKey { get; set; }

        /// <summary>
        /// Gets or sets the date time entered.
        /// </summary>
        /// <value>The date time entered.</value>
        public DateTime EnteredDateTime { get; set; }

        /// <summary>
        /// Gets or sets the date the checklist item was completed in UTC.
        /// </summary>
        /// <value>The date time completed in UTC.</value>
        public DateTime EnteredDateTimeUTC { get; set; }
        /// <summary>
        /// Gets or sets the respone data for the corrective action selection
        /// </summary>
        public String CorrectiveActionResponse { get; set; }

        /// <summary>
        /// Gets or sets the status of the result determined by spec.
        /// </summary>
        /// <value>The spec status of the result.</value>
        public InSpecStatus IsInSpec { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this entry has been synced to the API.
        /// </summary>
        /// <value><c>true</c> if this entry has been synced with the API; otherwise, <c>false</c>.</value>
        public bool IsSynced { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the checklist item has a new result data and is scheduled for sync again. 
        /// </summary>
        /// <value><c>true</c> if this entry has new result to be synched; otherwise, <c>false</c>.</value>
        public bool ResendScheduled { get; set; }

        /// <summary>
        /// Gets or sets whether this entry's media has synched to the API.
        /// </summary>
        /// <value>Whether this entry's media has synced.</value>
        public bool IsMediaSynced { get; set; }

        /// <summary>
        /// Gets or sets the last synced date time.
        /// </summary>
        /// <value>The last synced date time.</value>
        public DateTime? LastSyncedDateTime { get; set; }

        /// <summary>
        /// Gets or sets the id of the selected corrective action.
        /// </summary>
        /// <value>The corrective action identifier.</value>
        public int? SelectedCorrectiveActionId { get; set; }

        /// <summary>
        /// Gets or sets the external id of the selected corrective action.
        /// </summary>
        /// <value>The corrective action external identifier.</value>
        public string SelectedCorrectiveActionExternalId { get; set; }

        /// <summary>
        /// Gets or sets the raw value.
        /// </summary>
        /// <value>The raw value.</value>
        public string RawValue { get; set; }

        /// <summary>
        /// Gets or sets photo path.
        /// </summary>
        /// <value>The photo path.</value>
        public string PhotoPath { get; set; }


        /// <summary>
        /// Gets or sets AddPhoto.
        /// </summary>
        public string AddPhoto { get; set; }

        /// <summary>
        /// Gets or sets AddText.
        /// </summary>
        public string AddText { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        [Ignore]
        public IChecklistValue Value { get; set; }

        /// <summary>
        /// Gets or sets the ID of the Assessment Element.
        /// </summary>
        public int AssessmentId { get; set; }

        /// <summary>
        /// Gets or sets the ID of the Assessment Element, as a String.
        /// </summary>
        public string AssessmentStringId { get; set; }

        /// <summary>
        /// Gets or sets the external multiple choice ID, for Multiple Choice results.
        /// </summary>
        public string ExternalAssessmentItemId { get; set; }

        /// <summary>
        /// Gets or sets the ID of the Assessment Item.
        /// </summary>
        public int AssessmentItemId { get; internal set; }

        /// <summary>
        /// Gets or sets the ID of the Question String.
        /// </summary>
        public string QuestionString { get; set; }

        /// <summary>
        /// Gets or sets the ID of the Category.
        /// </summary>
        public string CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the value of the selected common issues, serialized.
        /// </summary>
        public string SelectedCommonIssuesEntry { get; set; }

        /// <summary>
        /// Gets or sets the corrective action photos.
        /// </summary>
        [Ignore]
        public List<CorrectiveImage> CIPhotos { get; set; }

        /// <summary>
        /// The LocationID.
        /// </summary>
        public int LocationId { get; set; }

        /// <summary>
        /// The Organization string.
        /// </summary>
        public string OrganizationString { get; set; }

        /// <summary>
        /// Is this checklist item result from an Assessment.
        /// </summary>
		public bool IsAssessment { get; set; }

        /// <summary>
        /// Corrected On Location.
        /// </summary>
        public bool CorrectedOnLocation { get; set; }

        /// <summary>
        /// QuestionType.
        /// </summary>
        public string QuestionType { get; set; }

        /// <summary>
        /// EmployeeID.
        /// </summary>
        public string EmployeeId { get; set; }

        /// <summary>
        /// Corrective Action Comment
        /// </summary>
        public string CorrectiveComment { get; set; }

        /// <summary>
        /// These task fields are not set by either constructor.
        /// </summary>
        public string TaskTitle { get; set; }
        public string TaskDescription { get; set; }
        public bool HasTask { get; set; }
        /// <summary>
        /// Ignored by SQLite, so retry records are not persisted with the entry row.
        /// </summary>
        [Ignore]
        public List<RetryRecord> RetryRecords { get; set; }

        /// <summary>
        /// Parameterless constructor for SQLite-net materialization.
        /// </summary>
        public ChecklistItemEntry() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlnoVio.Core.Models.ChecklistItemEntry"/> class.
        /// </summary>
        /// <param name="itemId">Item identifier.</param>
        /// <param name="date">Date.</param>
        /// <param name="dateUTC">UTC Date</param>
        /// <param name="value">Value.</param>
        public ChecklistItemEntry(int itemId, DateTime date, DateTime dateUTC, IChecklistValue value, bool isSynced = false, bool isMediaSynced = false, bool isAssessment = false, string categoryId = null, string questionString = null, string organizationString = null, string assessmentStringId = null, string questionType = null, List<RetryRecord> retryRecords = null)
        {
            // Builds an entry from a captured value. Derived fields come from value, so a null
            // value still produces an entry with no payload.
            this.ChecklistItemId = itemId;
            this.EnteredDateTime = date;
            this.EnteredDateTimeUTC = dateUTC;
            // With no value, IsInSpec falls back to the InSpecStatus member whose underlying value
            // is 1.
            this.IsInSpec = (InSpecStatus)(value != null ? (int)value.IsInSpec : 1);
            this.Value = value;
            // RawValue holds the serialized form, so the entry can be rebuilt after a database
            // load where Value is ignored.
            this.RawValue = value != null ? value.SerializedValue : null;
            this.IsSynced = isSynced;
            // Attachment ids are copied from the value; they stay null when the value has none.
            this.AddPhoto = value != null ? value.AddPhotoId : null;
            this.AddText = value != null ? value.AddTextBlob : null;
            this.IsMediaSynced = isMediaSynced;

            // Photo and signature values both store their file in PhotoPath. Other types leave it
            // null.
            if (value is PhotoChecklistValue)
            {
                this.PhotoPath = (value as PhotoChecklistValue).PhotoPath;
            }
            if (value is SignatureChecklistValue)
            {
                this.PhotoPath = (value as SignatureChecklistValue).PhotoPath;
            }

            this.IsAssessment = isAssessment;
            this.CategoryId = categoryId;
            this.QuestionString = questionString;
            this.OrganizationString = organizationString;
            this.AssessmentStringId = assessmentStringId;
            // New entries always start not corrected on location and not scheduled for resend.
            this.CorrectedOnLocation = false;
            this.QuestionType = questionType;
            this.ResendScheduled = false;
            // The caller's list is stored by reference, not copied.
            this.RetryRecords = retryRecords;
        }
    }
}
