/*
 * Shapes the timed log download: a logs_key plus log entries, each with a log type, a translated
 * name and an array of tasks holding time and target values.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class TimedLogResponse
    {
        [JsonProperty("logs_key")]
        public string Key { get; set; }

        [JsonProperty("logs")]
        public TimedLog[] TimedLogs { get; set; }
    }

    public class TimedLog
    {
        /// <summary>
        /// The JSON id lands in ExternalId, and likewise each task's id lands in ExternalTaskId.
        /// </summary>
        [JsonProperty("id")]
        public int ExternalId { get; set; }

        public string Name { get; set; }

        [JsonProperty("log_type")]
        public string LogType { get; set; }

        [JsonProperty("name_translations")]
        public ApiLanguageStrings NameTranslations { get; set; }

        [JsonProperty("log_tasks")]
        public LogTasks[] LogTasks { get; set; }
    }

    public class LogTasks
    {
        [JsonProperty("id")]
        public int ExternalTaskId { get; set; }

        public double Time { get; set; }

        public double Target { get; set; }
    }
}
