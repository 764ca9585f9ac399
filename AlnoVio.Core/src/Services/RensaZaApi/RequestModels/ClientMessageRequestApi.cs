/*
 * Carries a tablet's reply to a client message, serialized by Newtonsoft under the keys tablet_id
 * and response.
 */
using Newtonsoft.Json;

namespace AlnoVio.Core.Services.RensaZaApi.RequestModels
{
    public class ClientMessageRequestApi
    {
        [JsonProperty("tablet_id")]
        public string TabletId { get; set; }

        [JsonProperty("response")]
        public string Response { get; set; }
    }
}
