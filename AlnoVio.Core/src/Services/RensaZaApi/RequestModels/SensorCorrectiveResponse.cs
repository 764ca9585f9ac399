using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.RequestModels
{
    /// <summary>
    /// The alert resolution form as WebViewScripts.TRIGGER_ALERT_CAPTURE reads it from the portal page:
    /// each field under its form input name.
    /// </summary>
    public class SensorCorrectiveResponse
    {
        [JsonProperty("_method")]
        public string Method { get; set; }

        [JsonProperty("alert[handled]")]
        public string Handled { get; set; }

        [JsonProperty("alert[handled_description]")]
        public string HandledDescription { get; set; }

        [JsonProperty("alert[resolved_by]")]
        public string ResolvedBy { get; set; }

        [JsonProperty("alert[resolved_date]")]
        public string ResolvedDate { get; set; }

        [JsonProperty("alert[user_id]")]
        public string UserId { get; set; }

        [JsonProperty("authenticity_token")]
        public string AuthenticityToken { get; set; }

        [JsonProperty("utf8")]
        public string UTF8 { get; set; }

        [JsonProperty("csrf_token")]
        public string CsrfToken { get; set; }
    }
}
