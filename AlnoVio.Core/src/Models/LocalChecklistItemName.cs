/*
 * Stores a localized item name per Locale, indexed by both checklist-item and assessment-item
 * definition ids for lookup by either.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class LocalChecklistItemName : EntityBase, ILocalString
    {
        [Indexed]
        public int ChecklistItemDefinitionId { get; set; }

        [Indexed]
        public int AssessmentItemDefinitionId { get; set; }

        public string Locale { get; set; }

        public string Value { get; set; }
    }
}
