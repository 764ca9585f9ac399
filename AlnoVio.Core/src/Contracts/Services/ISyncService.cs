/*
 * Declares full and customer-info-only sync, both cancellable. Each has its own running flag.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlnoVio.Core.Contracts.Services
{
    public interface ISyncService
    {
        Task<bool> Sync(CancellationToken cancellationToken = default(CancellationToken), bool isUserTriggered = false);
        Task<bool> SyncCustomerInfoOnly(CancellationToken cancellationToken);
        bool IsSyncCustomerInfoRunning { get; }
        bool IsFullSyncRunning { get; }
        /// <summary>
        /// This is the only settable member, so callers can lock and unlock syncing.
        /// </summary>
        bool IsSyncLocked { get; set; }
    }
}
