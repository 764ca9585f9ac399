/*
 * Deserializes a JSON record with a deleted flag, id, name and four timestamps. The timestamps
 * stay strings, so no date parsing happens here and callers must parse them; the "__v" number maps
 * to the integer Version.
 */
using System;
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class AssessmentPeriod
    {
        [JsonProperty("deleted")]
        public bool Deleted { get; set; }
        [JsonProperty("_id")]
        public string PeriodId { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("startTime")]
        public string StartTime { get; set; }
        [JsonProperty("endTime")]
        public string EndTime { get; set; }
        [JsonProperty("createdAt")]
        public string CreatedAt { get; set; }
        [JsonProperty("updatedAt")]
        public string UpdatedAt { get; set; }
        [JsonProperty("__v")]
        public int Version { get; set; }
    }
}
