/*
 * Holds the single-location report form fields as strings. Each JsonProperty maps a PascalCase
 * property to the form's snake_case input name, so Json.NET reads and writes the names the page
 * uses.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.RequestModels
{
    /// <summary>
    /// The single-location report form as WebViewScripts.REPORT_LOCATION_JS reads it from the portal page.
    /// </summary>
    public class ReportSingleLocationRequest
    {
        [JsonProperty("authenticity_token")]
        public string AuthenticityToken { get; set; }

        [JsonProperty("commit")]
        public string Commit { get; set; }

        [JsonProperty("location_group_id")]
        public string LocationGroupId { get; set; }

        [JsonProperty("report_date")]
        public string ReportDate { get; set; }

        [JsonProperty("report_locale")]
        public string ReportLocale { get; set; }

        [JsonProperty("setting_id_for_report_name")]
        public string SettingIdForReportName { get; set; }

        [JsonProperty("temperature_unit")]
        public string TemperatureUnit { get; set; }

        [JsonProperty("utf8")]
        public string UTF8 { get; set; }

        /// <summary>
        /// CsrfToken is a separate field from AuthenticityToken, each under its own form name.
        /// </summary>
        [JsonProperty("csrf_token")]
        public string CsrfToken { get; set; }
    }
}
