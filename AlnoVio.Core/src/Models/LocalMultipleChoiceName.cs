/*
 * Stores a localized name for one multiple-choice option per Locale, indexed by option id.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class LocalMultipleChoiceName : EntityBase, ILocalString
    {
        [Indexed]
        public int MultipleChoiceOptionId { get; set; }

        public string Locale { get; set; }

        public string Value { get; set; }
    }
}
