/*
 * Stored row pairing an integer organization id with an integer user id.
 */
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models.Assessment
{
    public class EmployeeLocation : EntityBase
    {
        public int OrganizationId { get; set; }

        public int UserId { get; set; }
    }
}
