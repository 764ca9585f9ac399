/*
 * Describes a nested JSON tree read with Newtonsoft.Json: an AssessmentPool holds Category
 * entries, each Category holds Question entries, and each Question holds CommonIssue entries. At
 * every level JSON keys map to differently named properties, so the JsonProperty strings, not the
 * property names, must match the payload. Only Question.ItemType uses a custom converter; dates
 * and ids stay strings.
 */
using AlnoVio.Core.Services.RensaZaApi.JsonConverters;
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class AssessmentPool
    {
        [JsonProperty("deleted")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The record's "_id" is exposed as TabletId; the property can be renamed freely, but the
        /// attribute string must stay "_id".
        /// </summary>
        [JsonProperty("_id")]
        public string TabletId { get; set; }

        [JsonProperty("categories")]
        public Category[] Categories { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("current")]
        public bool Current { get; set; }

        [JsonProperty("revision")]
        public string Revision { get; set; }

        [JsonProperty("periodText")]
        public string PeriodText { get; set; }

        /// <summary>
        /// Dates and the period text are kept as raw strings; nothing here checks or parses their
        /// format.
        /// </summary>
        [JsonProperty("startDate")]
        public string StartDate { get; set; }

        [JsonProperty("endDate")]
        public string EndDate { get; set; }

        [JsonProperty("configuration")]
        public string Configuration { get; set; }

        [JsonProperty("occurrence")]
        public string Occurrence { get; set; }

        [JsonProperty("mobileAssessment")]
        public string MobileAssessment { get; set; }

        [JsonProperty("assignmentText")]
        public string AssignmentText { get; set; }
    }

    public class Category
    {
        /// <summary>
        /// "_id" fills AssessmentId and "category" fills CategoryId, so the entry's own id is in
        /// AssessmentId.
        /// </summary>
        [JsonProperty("_id")]
        public string AssessmentId { get; set; }
        [JsonProperty("category")]
        public string CategoryId { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
        [JsonProperty("abbreviation")]
        public string Abbreviation { get; set; }
        [JsonProperty("ownerText")]
        public string OwnerText { get; set; }
        [JsonProperty("priorityText")]
        public string PriorityText { get; set; }
        [JsonProperty("questions")]
        public Question[] Questions { get; set; }
    }
    
    public class Question
    {
        [JsonProperty("_id")]
        public string AssessmentItemId { get; set; }
        [JsonProperty("question")]
        public string AssessmentQuestion { get; set; }
        /// <summary>
        /// Both bounds are doubles, so integral JSON numbers also deserialize; nothing here
        /// enforces MinValue ≤ MaxValue.
        /// </summary>
        [JsonProperty("minValue")]
        public double MinValue { get; set; }
        [JsonProperty("maxValue")]
        public double MaxValue { get; set; }
        [JsonProperty("text")]
        public string AssessmentQuestionText { get; set; }
        [JsonProperty("questionOrdinal")]
        public string Ordinal { get; set; }
        /// <summary>
        /// "questionType" goes through ChecklistItemTypeConverter instead of default handling, so
        /// how unexpected values behave depends on that converter.
        /// </summary>
        [JsonProperty("questionType")]
        [JsonConverter(typeof(ChecklistItemTypeConverter))]
        public ChecklistItemType ItemType { get; set; }
        [JsonProperty("brief")]
        public string Brief { get; set; }
        [JsonProperty("ownerText")]
        public string OwnerText { get; set; }
        [JsonProperty("priorityText")]
        public string PriorityText { get; set; }
        [JsonProperty("commonIssues")]
        public CommonIssue[] CommonIssues { get; set; }
    }

    public class CommonIssue
    {
        /// <summary>
        /// Keys and names differ here: "text" fills Name, "commonIssue" fills Issue, "ownerText"
        /// fills Text and "priorityText" fills Priority.
        /// </summary>
        [JsonProperty("_id")]
        public string IssueId { get; set; }
        [JsonProperty("text")]
        public string Name { get; set; }
        [JsonProperty("commonIssue")]
        public string Issue { get; set; }
        [JsonProperty("ownerText")]
        public string Text { get; set; }
        [JsonProperty("priorityText")]
        public string Priority { get; set; }
    }
}
