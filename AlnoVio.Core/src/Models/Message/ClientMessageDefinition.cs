/*
 * Stores a message definition, keyed by its external id. Its responses and awaiting responses are
 * held in memory only, through lists marked [Ignore].
 */
using System;
using System.Collections.Generic;
using AlnoVio.Core.Data;
using Newtonsoft.Json;
using SQLite;

namespace AlnoVio.Core.Models.Message
{
    public class ClientMessageDefinition : EntityBase
    {
        /// <summary>
        /// This is a unique index, so inserting a second row with the same ExternalMessageId fails,
        /// and each external message is stored once.
        /// </summary>
        [Indexed(Unique = true)]
        public int ExternalMessageId { get; set; }

        public string MessageTitle { get; set; }

        public string MessageBody { get; set; }

        public string SentBy { get; set; }

        public bool ResponseRequired { get; set; }

        public string GroupId { get; set; }

        public DateTime CreatedAt { get; set; }

        [Ignore]
        public IList<ClientResponse> Responses { get; set; }

        [Ignore]
        public IList<ClientAwaitingResponse> AwaitingResponses { get; set; }
    }
}
