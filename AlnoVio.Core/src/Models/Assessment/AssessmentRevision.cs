/*
 * Stored entity with three string columns, Occurrence, Series and MobileAssessment, on top of the
 * Id.
 */
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models.Assessment
{
    public class AssessmentRevision : EntityBase
    {
        public string Occurrence { get; set; }

        public string Series { get; set; }

        public string MobileAssessment { get; set; }
    }
}
