/*
 * Deserializes one JSON status record with Newtonsoft.Json: a name, group id and organization,
 * plus a completed flag read as a bool.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class AssessmentLocationStatus
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("groupId")]
        public string GroupId { get; set; }
        [JsonProperty("organization")]
        public string Organization { get; set; }
        [JsonProperty("completed")]
        public bool Completed { get; set; }
    }
}
