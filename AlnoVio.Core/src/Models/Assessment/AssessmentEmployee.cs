/*
 * Stored row for an assessment user: string id, username, email and a role text.
 */
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models.Assessment
{
    public class AssessmentEmployee : EntityBase
    {

        public string UserStringId { get; set; }

        public string Username { get; set; }

        public string UserEmail { get; set; }

        public string Role { get; set; }
    }
}
