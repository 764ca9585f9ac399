/*
 * System time status values and a contract that reports status and validity, logs the time delta
 * and resets.
 */
namespace AlnoVio.Core.Services
{
    public enum SystemTimeStatus
    {
        Changed,
        Unchanged,
        Unknown,
        NoStore,
        /// <summary>
        /// Valid and Invalid are aliases that share the values of Unchanged and Changed, so
        /// comparisons treat each pair as equal.
        /// </summary>
        Valid = Unchanged,
        Invalid = Changed
    }

    public interface ISystemTimeService
    {
        SystemTimeStatus Status { get; }
        bool IsSystemTimeValid { get; }
        void LogTimeDelta();
        void Reset(bool invalidate = false);
    }
}
