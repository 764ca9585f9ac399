/*
 * Carries a migration outcome: error and upgrade flags, plus a nullable starting version and a
 * current version.
 */
namespace AlnoVio.Core.Models
{
    public class MigrationResults
    {
        public bool HasErrors { get; set; }

        public bool UgradePerformed { get; set; }

        public int? InitialVersion { get; set; }

        public int CurrentVersion { get; set; }
    }
}
