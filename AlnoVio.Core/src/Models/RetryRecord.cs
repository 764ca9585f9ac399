/*
 * Stores a value kept for a retry, tied to an external item id, with its creation time.
 */
using System;
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models {
    public class RetryRecord : EntityBase {
        public int ExternalItemId { get; set; }
        public string Value { get; set; }
        public DateTime CreatedAt { get; set; }
    }

}
