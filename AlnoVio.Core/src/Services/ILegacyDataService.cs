/*
 * A legacy data contract: flags for legacy credentials and migrated probes, a permission request,
 * and an async Migrate that returns success.
 */
using System.Threading.Tasks;

namespace AlnoVio.Core.Services
{
    public interface ILegacyDataService
    {
        bool HasLegacyCredentials { get; }
        bool HasMigratedUnaddressedActiveProbes { get; }
        void RequestMigrationPermissions();
        Task<bool> Migrate();
    }
}
