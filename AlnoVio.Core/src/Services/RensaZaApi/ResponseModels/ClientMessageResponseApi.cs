/*
 * Deserializes a JSON object whose "message_response" key holds a nested MessageResponse with an
 * id, response text and two times; ReceivedAt stays a string while CreatedAt is parsed as
 * DateTime.
 */
using Newtonsoft.Json;
using System;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class ClientMessageResponseApi
    {
        [JsonProperty("message_response")]
        public MessageResponse MessageResponseReceipt { get; set; }

        public class MessageResponse
        {
            [JsonProperty("id")]
            public int Id { get; set; }
            [JsonProperty("response")]
            public string response { get; set; }
            [JsonProperty("received_at")]
            public string ReceivedAt { get; set; }
            [JsonProperty("created_at")]
            public DateTime CreatedAt { get; set; }
        }

    }
}
