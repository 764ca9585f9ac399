using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Photo taken for a corrective action, linked to a checklist item, or for an assessment
    /// question by QuestionStringId, Location (organization) and AssessmentId.
    /// </summary>
    public class CorrectiveImage : EntityBase
    {
        [Indexed(Unique = false)]
        public int ChecklistItemId { get; set; }

        [Indexed(Unique = false)]
        public string QuestionStringId { get; set; }

        public string Location { get; set; }

        public string AssessmentId { get; set; }

        public string LocalImagePath { get; set; }

        [Indexed(Unique = false)]
        public string S3Key { get; set; }

        /// <summary>
        /// The Is flags track upload, download, update and delete state during sync.
        /// </summary>
        public bool IsUploaded { get; set; }

        public bool IsDelete { get; set; }

        public bool IsUpdate { get; set; }

        public bool IsDownloaded { get; set; }
    }
}
