/*
 * Describes a message as shown to the client: its external id, an optional date, title, body text,
 * sender and whether a reply is required.
 */
using System;
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models.Message
{
    public class ClientMessage : EntityBase
    {
        public int ExternalMessageId { get; set; }

        public DateTime? Date { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string SentBy { get; set; }

        public bool ResponseRequired { get; set; }
    }
}
