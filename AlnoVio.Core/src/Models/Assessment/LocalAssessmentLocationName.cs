/*
 * Localized string row implementing ILocalString, with a Locale and Value keyed by an indexed
 * ChecklistItemDefinitionId.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models.Assessment
{
    public class LocalAssessmentLocationName : EntityBase, ILocalString
    {
        [Indexed]
        public int ChecklistItemDefinitionId { get; set; }
        public string Locale { get; set; }
        public string Value { get; set; }
    }
}
