/*
 * Deserializes a JSON payload of messages: MessageGroup wraps an array of MessageApi, and each
 * message carries its earlier PreviousResponse entries and its PendingResponse entries. Timestamps
 * are typed DateTime everywhere except PublishAt, which stays a string.
 */
using Newtonsoft.Json;
using System;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    public class MessageGroup
    {
        [JsonProperty("messages")]
        public MessageApi[] Messages { get; set; }
    }

    public class MessageApi
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// The JSON "body" key fills Description.
        /// </summary>
        [JsonProperty("body")]
        public string Description { get; set; }

        [JsonProperty("publish_at")]
        public string PublishAt { get; set; }

        [JsonProperty("sent_by")]
        public string SentBy { get; set; }

        [JsonProperty("response_required")]
        public Boolean ResponseRequired { get; set; }

        /// <summary>
        /// DateTime properties are not nullable, so a JSON null for any of them makes
        /// Newtonsoft.Json fail the deserialization.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("responses")]
        public PreviousResponse[] Responses { get; set; }

        /// <summary>
        /// "awaiting_responses" fills PendingResponses; each entry links a location and a message
        /// by integer id.
        /// </summary>
        [JsonProperty("awaiting_responses")]
        public PendingResponse[] PendingResponses { get; set; }
    }

    public class PreviousResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("response")]
        public string response { get; set; }

        [JsonProperty("received_at")]
        public DateTime ReceivedAt { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Keeps both "sent_at" (SentAt) and "send_at" (SendAt); they are separate JSON keys and map to
    /// separate properties.
    /// </summary>
    public class PendingResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("location_id")]
        public int LocationId { get; set; }

        [JsonProperty("message_id")]
        public int MessageId { get; set; }

        [JsonProperty("opened_at")]
        public DateTime OpenedAt { get; set; }

        [JsonProperty("sent_at")]
        public DateTime SentAt { get; set; }

        [JsonProperty("send_at")]
        public DateTime SendAt { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
    }
}
