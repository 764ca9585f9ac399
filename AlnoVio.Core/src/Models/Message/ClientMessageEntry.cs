/*
 * Records a reply entered for a message, with the message's external id, the reply's title and
 * text, its creation time, and whether and when it was last synced.
 */
using System;
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models.Message
{
    public class ClientMessageEntry : EntityBase
    {
        public int ExternalMessageId { get; set; }

        public DateTime? CreatedAt { get; set; }

        public DateTime? LastSyncedDateTime { get; set; }

        public bool IsSynced { get; set; }

        public string Title { get; set; }

        public string Response { get; set; }
        
    }
}
