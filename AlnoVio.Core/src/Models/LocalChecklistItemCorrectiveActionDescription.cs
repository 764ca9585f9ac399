/*
 * Stores a localized corrective-action description per Locale, indexed by both the checklist-item
 * and assessment-item definition ids for lookup by either.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class LocalChecklistItemCorrectiveActionDescription : EntityBase, ILocalString
    {
        [Indexed]
        public int ChecklistItemCorrectiveActionDefinitionId { get; set; }

        [Indexed]
        public int AssessmentItemCorrectiveActionDefinitionId { get; set; }

        public string Locale { get; set; }

        public string Value { get; set; }
    }
}
