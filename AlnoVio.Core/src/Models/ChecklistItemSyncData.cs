using System;
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Core.Data;
using AlnoVio.Logging;
using Newtonsoft.Json;
using SQLite;
namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Describes the data necessary to post a checklist item result.
    /// </summary>
    public class ChecklistItemSyncData
    {
        #region Db / Entity Properties
        /// <summary>
        /// Gets or sets the checklist item identifier.
        /// </summary>
        /// <value>The checklist item identifier.</value>
        [Indexed]
        public int ChecklistItemId { get; set; }

        /// <summary>
        /// Gets or sets the checklist identifier.
        /// </summary>
        /// <value>The checklist identifier.</value>
        [Indexed]
        public int ChecklistId { get; set; }

        /// <summary>
        /// Gets or sets the checklist item entry identifier.
        /// </summary>
        /// <value>The checklist item entry identifier.</value>
        public int ChecklistItemEntryId { get; set; }

        /// <summary>
        /// Gets or sets the external interval identifier.
        /// </summary>
        /// <value>The external interval identifier.</value>
        public string ExternalIntervalId { get; set; }

        /// <summary>
        /// Gets or sets the external item identifier.
        /// </summary>
        /// <value>The external item identifier.</value>
        public string ExternalItemId { get; set; }
        /// <summary>
        /// Gets or sets the date time entered.
        /// </summary>
        /// <value>The date time entered.</value>
        public DateTime EnteredDateTime { get; set; }
        /// <summary>
        /// Gets or sets the date time entered in UTC.
        /// </summary>
        /// <value>The date time entered in UTC.</value>
        public DateTime EnteredDateTimeUTC { get; set; }
        /// <summary>
        /// A payload object with no EntityBase; it is assembled from an entry for posting.
        /// </summary>
        public string SelectedCommonIssues { get; set; }

        /// <summary>
        /// Gets or sets the response data for the corrective action selection.
        /// </summary>
        public String CorrectiveActionResponse { get; set; }

        /// <summary>
        /// Gets or sets the external corrective action.
        /// </summary>
        /// <value>The external corrective action.</value>
        public string SelectedCorrectiveActionExternalId { get; set; }

        /// <summary>
        /// Gets or sets the raw value.
        /// </summary>
        /// <value>The raw value.</value>
        public string RawValue { get; set; }
        /// <summary>
        /// Kept separate from RawValue so text content can be sent on its own.
        /// </summary>
        public string TextValue { get; set; }

        /// <summary>
        /// Gets or sets photo path.
        /// </summary>
        /// <value>The photo path.</value>
        public string PhotoPath { get; set; }

        /// <summary>
        /// Gets or Sets the ID of the Assessment Element.
        /// </summary>
        public string AssessmentStringId { get; set; }

        /// <summary>
        /// Gets or sets the ID of the question string.
        /// </summary>
        public string QuestionString { get; set; }

        /// <summary>
        /// Gets or sets is corrected on Location flag.
        /// </summary>
        public bool CorrectedOnLocation { get; set; }

        /// <summary>
        /// Gets or sets the category ID.
        /// </summary>
        public string CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the location ID.
        /// </summary>
        public int LocationId { get; set; }

        /// <summary>
        /// Gets or sets the organization to which to send the response. 
        /// </summary>
        public string OrganizationString { get; set; }

        /// <summary>
        /// Gets or sets the type of the question from Server, i.e. "multiplechoice", "ManualTemp" or other
        /// </summary>
        public string QuestionType { get; set; }

        /// <summary>
        /// Gets or sets the version ID.
        /// </summary>
        /// <value>The version ID.</value>
        public int VersionId { get; set; }

        /// <summary>
        /// Gets or sets the unique checklist key (place holder for Audit Detail ID).
        /// </summary>
        /// <value>The unique checklist key.</value>
        public string UniqueChecklistKey { get; set; }

        /// <summary>
        /// Gets or sets whether or not this is a resend of existing content.
        /// </summary>
        /// <value>The resend flag.</value>
        public bool IsResend { get; set; }

        /// <summary>
        /// Sent with the result; an entry does not persist retry records, so they must be supplied
        /// when the payload is built.
        /// </summary>
        public List<RetryRecord> RetryRecords { get; set; }

        /// <summary>
        /// Gets or sets the correction evidence images representing this entry.
        /// </summary>
        /// <value>The corrective images.</value>
        public IList<CorrectiveImage> CorrectiveImages { get; set; }
        /// <summary>
        /// Carries the entry's corrective comment alongside CorrectiveImages.
        /// </summary>
        public String CorrectiveComment { get; set; }
        #endregion
    }
}
