/*
 * Stores a localized name for a timed-log definition per Locale, indexed by definition id.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class LocalTimedLogName : EntityBase, ILocalString
    {
        [Indexed]
        public int TimedLogDefinitionId { get; set; }

        public string Locale { get; set; }

        public string Value { get; set; }
    }
}
