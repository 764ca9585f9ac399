/*
 * Models the location configuration that Newtonsoft reads. A Location carries identity and time
 * zone data, retry and log settings, phone-home times, modules, storage credentials, a language
 * list, feature flags and holidays. Nested PhoneHome, S3Configuration and Holiday objects bind
 * from their snake_case keys. PhoneHome times pass through TimeSpanConverter and the log level
 * through LogLevelEnumConverter, while absent keys leave nulls, zeros and false.
 */
using System;
using AlnoVio.Core.Services.RensaZaApi.JsonConverters;
using AlnoVio.Logging;
using Newtonsoft.Json;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class Location
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        public string Name { get; set; }

        [JsonProperty("time_zone")]
        public string TimeZone { get; set; }

        /// <summary>
        /// Zero when absent, which reads the same as a real zero offset; TimeZone holds the zone
        /// name separately as a string.
        /// </summary>
        [JsonProperty("time_zone_offset")]
        public int TimeZoneOffset { get; set; }

        [JsonProperty("retry_limit")]
        public int RetryLimit { get; set; }

        [JsonProperty("phone_homes")]
        public PhoneHome[] PhoneHomes { get; set; }

        [JsonProperty("modules")]
        public Module[] Modules { get; set; }

        [JsonProperty("local_logs")]
        public bool LocalLogs { get; set; }

        /// <summary>
        /// LogLevelEnumConverter maps log_level onto the LogLevel enum from the logging namespace.
        /// </summary>
        [JsonProperty("log_level")]
        [JsonConverter(typeof(LogLevelEnumConverter))]
        public LogLevel LogLevel { get; set; }

        [JsonProperty("group_id")]
        public int GroupId { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("s3")]
        public S3Configuration S3Configuration { get; set; }

        [JsonProperty("tablet_languages_list")]
        public string[] TabletLanguages { get; set; }

        [JsonProperty("assessment_server")]
        public string AssessmentServer { get; set; }

        /// <summary>
        /// The three user flags read false when their keys are missing.
        /// </summary>
        [JsonProperty("assessment_user")]
        public bool IsAssessmentUser { get; set; }

        [JsonProperty("task_user")]
        public bool IsTaskUser { get; set; }

        [JsonProperty("message_user")]
        public bool IsMessageUser { get; set; }

        /// <summary>
        /// Taken from custom_ntp_server; null when the key is absent.
        /// </summary>
        [JsonProperty("custom_ntp_server")]
        public string TimeServer { get; set; }

        [JsonProperty("holidays")]
        public Holiday[] Holidays { get; set; }
    }

    public class PhoneHome
    {
        /// <summary>
        /// Has no JsonProperty, so this binds to a time key, which TimeSpanConverter turns into a
        /// time of day.
        /// </summary>
        [JsonConverter(typeof(TimeSpanConverter))]
        public TimeSpan Time { get; set; }
    }

    public class S3Configuration
    {
        [JsonProperty("access_key_id")]
        public string AccessKeyId { get; set; }

        [JsonProperty("secret_access_key")]
        public string SecretAccessKey { get; set; }

        [JsonProperty("region")]
        public string Region { get; set; }

        [JsonProperty("bucket")]
        public string Bucket { get; set; }

        [JsonProperty("responses_path")]
        public string ResponsesPath { get; set; }
    }

    public class Holiday
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Date and time stay strings here for callers to parse; AllDay, PauseListReminders and
        /// PauseTabletAlarms read false when absent.
        /// </summary>
        [JsonProperty("start_date")]
        public string StartDate { get; set; }

        [JsonProperty("start_time")]
        public string StartTime { get; set; }

        [JsonProperty("group_id")]
        public int GroupId { get; set; }

        public bool Custom { get; set; }

        [JsonProperty("all_day")]
        public bool AllDay { get; set; }

        [JsonProperty("pause_list_reminders")]
        public bool PauseListReminders { get; set; }

        [JsonProperty("pause_tablet_alarms")]
        public bool PauseTabletAlarms { get; set; }
    }
}
