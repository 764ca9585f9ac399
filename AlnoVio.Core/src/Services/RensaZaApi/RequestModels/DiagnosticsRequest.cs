/*
 * Shapes a diagnostics upload: the tablet id plus a nested diagnostic_data object whose fields
 * Newtonsoft writes under snake_case keys.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.RequestModels
{
    public class DiagnosticsRequest
    {
        [JsonProperty("tablet_id")]
        public string TabletId { get; set; }

        [JsonProperty("diagnostic_data")]
        public DiagnosticData Data { get; set; }
    }

    public class DiagnosticData
    {
        [JsonProperty("os_version")]
        public string OSVersion { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("device_version")]
        public string DeviceVersion { get; set; }

        /// <summary>
        /// Every metric is a string, including numeric ones such as battery level, uptime and RAM
        /// usage, so callers format values before assigning them.
        /// </summary>
        [JsonProperty("battery_level")]
        public string BatteryLevel { get; set; }

        [JsonProperty("uptime")]
        public string Uptime { get; set; }

        [JsonProperty("app_build_number")]
        public string AppBuildNumber { get; set; }

        [JsonProperty("ram_usage")]
        public string RamUsage { get; set; }
    }
}
