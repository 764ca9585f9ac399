using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.RequestModels
{
    /// <summary>
    /// The sensor pause form as WebViewScripts.BUILD_SENSOR_UPDATE reads it from the portal page.
    /// </summary>
    public class SensorPauseRequest
    {
        [JsonProperty("commit")]
        public string Commit { get; set; }

        [JsonProperty("pause")]
        public string PauseUntil { get; set; }

        [JsonProperty("utf8")]
        public string UTF8 { get; set; }

        [JsonProperty("csrf_token")]
        public string CsrfToken { get; set; }
    }
}
