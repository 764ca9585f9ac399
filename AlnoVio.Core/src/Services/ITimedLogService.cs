/*
 * A timed log contract. Definitions are pulled when an update is needed, and tasks are started or
 * filled in offline and saved locally. Unsynchronized logs are pushed later, old tasks are purged,
 * and resends are scheduled from a map of string keys to times.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    public interface ITimedLogService
    {
        Task<IList<TimedLogDefinition>> GetTimedLogDefinitions();
        IEnumerable<TimedLogTask> GetPendingTimedLogTasks();
        TimedLogTask GetTimedLogTask(int taskId);

        IEnumerable<TimedLogTaskDefinition> GetTaskDefinitionsForTimedLog(
            int timedLogDefinitionId);

        /// <summary>
        ///     Starts a new timed log offline, generating the tasks in reverse order based on
        ///     the current time, then saving them.
        /// </summary>
        bool StartNewTimedLog(int timedLogDefinitionId,
            string employee,
            double temperature,
            string productType, string comment);

        void SaveTimedLogTasks(IList<TimedLogTask> tasks);

        /// <summary>
        /// Fills in one existing task, found by id, with the same fields that StartNewTimedLog
        /// takes; the bool reports success.
        /// </summary>
        bool SaveTimedLogTaskData(int taskId,
            string employee,
            double temperature,
            string productType, string comment);

        int PurgeOldTimedLogTasks();

        void ScheduleResends(
            Dictionary<string, System.DateTime> resendSchedule);

        Task<bool> TimedLogDefinitionsNeedUpdate();

        Task<bool> PullTimedLogDefinitions();

        Task<bool> PushUnsynchronizedTimedLogs();
    }
}
