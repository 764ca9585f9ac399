/*
 * Localized string row implementing ILocalString, with a Locale and Value for the indexed
 * AssessmentId.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models.Assessment
{
    public class LocalAssessmentName : EntityBase, ILocalString
    {
        [Indexed]
        public int AssessmentId { get; set; }
        public string Locale { get; set; }
        public string Value { get; set; }
    }
}
