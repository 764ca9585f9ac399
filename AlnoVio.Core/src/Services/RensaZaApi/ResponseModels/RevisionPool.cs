/*
 * Deserializes three string fields, "occurrence", "series" and "mobileAssessment", from a JSON
 * object, keeping them unparsed.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class RevisionPool
    {
        [JsonProperty("occurrence")]
        public string Occurrence { get; set; }

        [JsonProperty("series")]
        public string Series { get; set; }

        [JsonProperty("mobileAssessment")]
        public string MobileAssessment { get; set; }
    }
}
