/*
 * Records a message that is still waiting for a reply at one location. It is linked to the message
 * and the response by their external ids, and holds nullable open, send and created times plus a
 * sync flag.
 */
using System;
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models.Message
{
    public class ClientAwaitingResponse : EntityBase
    {
        public int ExternalMessageId { get; set; }

        public int ExternalResponseId { get; set; }

        public int LocationId { get; set; }

        public DateTime? OpenedAt { get; set; }

        public DateTime? SentAt { get; set; }

        public DateTime? SendAt { get; set; }

        public DateTime? CreatedAt { get; set; }

        public bool IsSynced { get; set; }
    }
}
