/*
 * Holds session and status payloads. Session binds token and refresh by name plus group_id and
 * tablet_errors, while Status and AssessmentsStatus are flag sets that read false when a key is
 * missing.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class Session
    {
        public string Token { get; set; }

        public string Refresh { get; set; }

        [JsonProperty("group_id")]
        public int GroupId { get; set; }

        [JsonProperty("tablet_errors")]
        public string[] TabletErrors { get; set; }
    }

    public class SessionErrors
    {
        /// <summary>
        /// A single string under errors, not an array like TabletErrors.
        /// </summary>
        [JsonProperty("errors")]
        public string Errors { get; set; }
    }

    public class Status
    {
        public bool Location { get; set; }

        public bool Lists { get; set; }

        public bool Logs { get; set; }
    }

    public class AssessmentsStatus
    {
        public bool Location { get; set; }

        public bool Assessments { get; set; }
    }
}
