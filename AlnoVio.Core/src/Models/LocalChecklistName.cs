/*
 * Stores a localized checklist name per Locale, indexed by checklist definition id and by
 * checklist interval id.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class LocalChecklistName : EntityBase, ILocalString
    {
        [Indexed]
        public int ChecklistDefinitionId { get; set; }

        [Indexed]
        public int ChecklistIntervalId { get; set; }

        public string Locale { get; set; }

        public string Value { get; set; }
    }
}
