/*
 * Records one response to a message, linked by external response and message ids. It holds
 * nullable created and received times, the response text and a sync flag.
 */
using System;
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models.Message
{
    public class ClientResponse : EntityBase
    {
        public int ExternalResponseId { get; set; }

        public int ExternalMessageId { get; set; }

        public DateTime? CreatedAt { get; set; }

        public DateTime? ReceivedAt { get; set; }

        public bool IsSynced { get; set; }

        public string Response { get; set; }
    }
}
