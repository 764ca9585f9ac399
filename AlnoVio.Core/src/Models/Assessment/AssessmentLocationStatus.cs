/*
 * Stored row flagging whether an assessment is completed for one organization, period and group,
 * all held as strings.
 */
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models.Assessment
{
    public class AssessmentLocationStatus : EntityBase
    {
        public string AssessmentStringId { get; set; }

        public string Period { get; set; }

        public string GroupId { get; set; }

        public string Organization { get; set; }

        public bool Completed { get; set; }
    }
}
