/*
 * Deserializes a JSON object of display labels: each key, such as "assessment", "question" or
 * "period", holds an AliasCardinality with a singular Name and a Plural form. A key missing from
 * the payload leaves its property null, so code reading any label should allow for null.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    /// <summary>
    /// Fourteen properties, one per label key; supporting a new label means adding a property with
    /// its JsonProperty key here.
    /// </summary>
    public class AssessmentAlias
    {
        [JsonProperty("assessment")]
        public AliasCardinality Assessment { get; set; }
        [JsonProperty("assignment")]
        public AliasCardinality Assignment { get; set; }
        [JsonProperty("category")]
        public AliasCardinality Category { get; set; }
        [JsonProperty("user")]
        public AliasCardinality User { get; set; }
        [JsonProperty("question")]
        public AliasCardinality Question { get; set; }
        [JsonProperty("commonIssueGroup")]
        public AliasCardinality CommonIssueGroup { get; set; }
        [JsonProperty("commonIssue")]
        public AliasCardinality CommonIssue { get; set; }
        [JsonProperty("preventativeActionGroup")]
        public AliasCardinality PreventativeActionGroup { get; set; }
        [JsonProperty("preventativeAction")]
        public AliasCardinality PreventativeAction { get; set; }
        [JsonProperty("owner")]
        public AliasCardinality Owner { get; set; }
        [JsonProperty("priority")]
        public AliasCardinality Priority { get; set; }
        [JsonProperty("period")]
        public AliasCardinality Period { get; set; }
        [JsonProperty("organization")]
        public AliasCardinality Organization { get; set; }
        [JsonProperty("assessmentSummary")]
        public AliasCardinality AssessmentSummary { get; set; }
    }

    /// <summary>
    /// One label pair; Plural is read from its own key and never derived from Name.
    /// </summary>
    public class AliasCardinality
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("plural")]
        public string Plural { get; set; }
    }
}
