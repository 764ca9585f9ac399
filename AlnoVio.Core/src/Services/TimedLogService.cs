/*
 * Keeps timed temperature logs on the device, backed by the local database, the settings store and
 * the server API. Definitions are pulled from the server when the stored hash says they changed,
 * and they replace all local definitions. Starting a log creates one task per task definition, all
 * sharing a new GUID key. The readings recorded on those tasks can auto-fill the later tasks of
 * the same run once the final target temperature is met, and that cancels their notifications.
 * Pending tasks left too long are purged, and completed tasks that are not yet synced are pushed
 * to the server in batches; the settings keys "HasTimedLogs" and "TimedLogDefinitionsHash" carry
 * state between calls.
 */
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services.Responses;
using AlnoVio.Logging;
using AlnoVio.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace AlnoVio.Core.Services
{
    public class TimedLogService : ITimedLogService
    {
        /// <summary>
        /// Every timestamp in this class comes from NetworkTime: start and record times, the purge
        /// threshold and sync stamps.
        /// </summary>
        private readonly ITimeService _timeService;
        private readonly IApiDataService _apiDataService;
        private readonly IRensaZaDatabase _database;
        private readonly INotificationService _notificationService;
        private readonly ISettingsService _settingsService;
        private IEnumerable<LocalTimedLogName> _localTimedLogNames;

        public TimedLogService(
            IApiDataService apiDataService,
            IRensaZaDatabase database,
            ITimeService timeService,
            INotificationService notificationService,
            ISettingsService settingsService)
        {
            _timeService = timeService;
            _database = database;
            _apiDataService = apiDataService;
            _notificationService = notificationService;
            _settingsService = settingsService;
        }

        /// <summary>
        /// The synchronous database read runs on a thread-pool thread through Task.Run so that
        /// callers can await it.
        /// </summary>
        public Task<IList<TimedLogDefinition>> GetTimedLogDefinitions()
        {
            return Task.Run(() =>
            {
                IList<TimedLogDefinition> result = _database.TimedLogDefinitions.GetAll().ToList();
                if (result == null)
                    result = new List<TimedLogDefinition>();

                return result;
            });
        }

        /// <summary>
        /// Purging first deletes tasks more than an hour overdue, so this read also writes to the
        /// database; pending means no temperature has been recorded yet.
        /// </summary>
        public IEnumerable<TimedLogTask> GetPendingTimedLogTasks()
        {
            PurgeOldTimedLogTasks();
            return _database.TimedLogTasks.Get(t => t.RecordedTemperature == null);
        }

        public TimedLogTask GetTimedLogTask(int taskId)
        {
            return _database.TimedLogTasks.Get(taskId);
        }

        public IEnumerable<TimedLogTaskDefinition> GetTaskDefinitionsForTimedLog(int timedLogDefinitionId)
        {
            return _database.TimedLogTaskDefinitions.Get(tltd => tltd.TimedLogDefinitionId == timedLogDefinitionId);
        }

        /// <summary>
        /// Returns false, with a warning logged, when the definition is missing, when it has no
        /// task definitions or when saving the tasks fails; otherwise it records the first reading
        /// and schedules notifications for the rest of the run.
        /// </summary>
        public bool StartNewTimedLog(
            int timedLogDefinitionId,
            string employee,
            double temperature,
            string productType,
            string comment)
        {
            var definition = _database.TimedLogDefinitions.Get(timedLogDefinitionId);
            if (definition == null)
            {
                Logger.Warn($"Timed log with internal ID {timedLogDefinitionId} was not found");
                return false;
            }

            var taskDefinitions = _database.TimedLogTaskDefinitions.Get(td => td.TimedLogDefinitionId == timedLogDefinitionId).ToList();

            if (!taskDefinitions.Any())
            {
                Logger.Warn($"Failed to start timed log '{definition.Name}': no tasks were found");
                return false;
            }

            var now = _timeService.NetworkTime;

            List<TimedLogTask> timedLogTasks;
            TimedLogTask firstTimedLogTask;
            {
                // This key groups the tasks of one run, and every sibling query below (target
                // check, auto-fill, notification scheduling) relies on it.
                var uniqueTimedLogKey = Guid.NewGuid().ToString();
                timedLogTasks = taskDefinitions
                    .OrderBy(td => td.TriggerTime)
                    .Select(td => td.CreateTimedLogTask(definition, uniqueTimedLogKey, now, productType))
                    .ToList();

                // taskDefinitions was checked to be non-empty, so First has an element; ordering
                // by TriggerTime makes the start task the earliest one.
                firstTimedLogTask = timedLogTasks.First();
                firstTimedLogTask.IsStart = true;
            }

            try
            {
                // The whole run is stored in one transaction before the first reading is recorded,
                // because the target check and auto-fill look up siblings by key in the database.
                _database.TimedLogTasks.UpsertAll(timedLogTasks, runInTransaction: true);
            }
            catch(Exception e)
            {
                Logger.Error($"Failed to save new timed log tasks for {definition.Name}: {e.Message}");
                return false;
            }

            // The first reading reuses the same now value, so the start task's RecordedAt equals
            // the run's creation time.
            UpdateTimedLogTask(firstTimedLogTask, now, employee, temperature, productType, comment);

            // The tasks are read back by key so that temperatures filled in by
            // UpdateFutureLogTasks are seen. If the first reading already met the final target,
            // the later tasks carry a temperature and get no notification.
            foreach (var timedLogTask in _database.TimedLogTasks.Get(t => t.UniqueTimedLogKey == firstTimedLogTask.UniqueTimedLogKey))
            {
                if (!timedLogTask.IsStart && !timedLogTask.RecordedTemperature.HasValue)
                    _notificationService.Schedule(timedLogTask);
            }

            return true;
        }

        /// <summary>
        /// The definition is upserted first so that its Id can be copied onto each localized name
        /// and task definition as their link back to it.
        /// </summary>
        private void SaveNewTimedLogDefinition(TimedLogDefinition newDefinition)
        {
            _database.TimedLogDefinitions.Upsert(newDefinition);

            foreach (var localizedName in newDefinition.LocalizedNames)
            {
                localizedName.TimedLogDefinitionId = newDefinition.Id;
                _database.LocalTimedLogNames.Upsert(localizedName);
            }

            // A null Tasks collection is treated as empty, so a definition without tasks is still
            // stored.
            foreach (var taskDefinition in newDefinition.Tasks ?? new List<TimedLogTaskDefinition>())
            {
                taskDefinition.TimedLogDefinitionId = newDefinition.Id;
                _database.TimedLogTaskDefinitions.Upsert(taskDefinition);
            }
        }

        /// <summary>
        /// All tasks are written in one transaction.
        /// </summary>
        public void SaveTimedLogTasks(IList<TimedLogTask> tasks)
        {
            _database.TimedLogTasks.UpsertAll(tasks, runInTransaction: true);
        }

        /// <summary>
        /// Logs an error and returns false for an unknown task ID; otherwise it stamps the reading
        /// with the current network time.
        /// </summary>
        public bool SaveTimedLogTaskData(
            int taskId,
            string employee,
            double temperature,
            string productType,
            string comment)
        {

            var task = _database.TimedLogTasks.Get(taskId);
            if (task == null)
            {
                Logger.Error($"Tried to save timed log task with ID {taskId} not found");
                return false;
            }

            UpdateTimedLogTask(task, _timeService.NetworkTime, employee, temperature, productType, comment);
            return true;
        }

        /// <summary>
        /// IsSynced is reset so that the next PushUnsynchronizedTimedLogs sends this task again,
        /// even if it was synced before. The task is saved whether or not the final target is
        /// reached.
        /// </summary>
        private void UpdateTimedLogTask(
            TimedLogTask task,
            DateTime now,
            string employee,
            double temperature,
            string productType,
            string comment)
        {
            task.Employee = employee;
            task.RecordedTemperature = temperature;
            task.RecordedAt = now;
            task.ProductType = productType;
            task.Comment = comment;
            task.IsSynced = false;
            
            _database.TimedLogTasks.Upsert(task);

            if (IsFinalTargetReached(task))
            {
                UpdateFutureLogTasks(task);
            }
        }

        /// <summary>
        /// Compares the reading with the target temperatures of every task in the same run, this
        /// one included. For example, with cooling targets 60, 21 and 5, a reading of 4 meets the
        /// condition because 4 ≤ 5, while 10 does not. A warming run needs the reading to be at or
        /// above the highest target.
        /// </summary>
        private bool IsFinalTargetReached(TimedLogTask task)
        {
            if (!task.RecordedTemperature.HasValue)
                return false;

            var logType = task.LogType;
            // This query is lazy, so it runs when Min or Max is evaluated inside the lambda at the
            // final return.
            var allTemps = _database.TimedLogTasks.Get(t => t.UniqueTimedLogKey == task.UniqueTimedLogKey).Select(t => t.TargetTemperature);

            Func<double, bool> conditionToMeet = null;
            switch (logType)
            {
                case TimedLogType.Cooling:
                    conditionToMeet = temp => temp <= allTemps.Min();
                    break;
                case TimedLogType.Warming:
                    conditionToMeet = temp => temp >= allTemps.Max();
                    break;
                // Any other log type only logs a warning and counts as not reached, so no
                // auto-fill happens.
                default:
                    Logger.Warn($"Log type {logType} has not been fully supported in TimedLogService");
                    break;
            }

            if (conditionToMeet == null)
                return false;

            return conditionToMeet(task.RecordedTemperature.Value);
        }

        /// <summary>
        /// Deletes tasks still without a temperature whose trigger time lies more than an hour in
        /// the past. With a network time of 14:00 the threshold is 13:00: an unrecorded task due at
        /// 12:30 is deleted, while one due at 13:30 is kept.
        /// </summary>
        public int PurgeOldTimedLogTasks()
        {
            var dueThreshold = _timeService.NetworkTime.AddHours(-1);
            var staleTasks = _database.TimedLogTasks
                .Get(t => t.TriggerTime < dueThreshold)
                .Where(t => t.RecordedTemperature == null)
                .ToList();

            if (!staleTasks.Any())
                return 0;

            try
            {

                // Builds one "name : count" entry per task name for the log.
                var stalePrints = staleTasks.GroupBy(t => t.Name).Select(g => $"{g.Key} : {g.Count()}").ToList();
                Logger.Warn($"Clearing {staleTasks.Count} stale timed log task(s) for {stalePrints.Count} timed log(s)");

                Logger.Warn(string.Join(", ", stalePrints));
                _database.TimedLogTasks?.DeleteMultiple(staleTasks.Select(t => t.Id));

            }
            catch (Exception e)
            {
                Logger.Error($"Issue encountered when purging old timed log tasks... Error: {e}");
            }

                // The count of tasks found stale is returned whether or not the deletion threw.
                return staleTasks?.Count ?? 0;
        }

        /// <summary>
        /// Reports true when at least one timed log definition is stored locally; any exception is
        /// logged and yields false.
        /// </summary>
        private bool LocalTimedLogsActive()
        {
            var hasLocalLogs = false;
            try
            {

                int rows = 0;
                {
                    _database.RunInTransaction(() =>
                    {
                        rows = _database.TimedLogDefinitions.GetAll().Count();
                    });

                    if(rows > 0)
                    {
                        hasLocalLogs = true;
                    }
                }

            }catch (Exception e)
            {
                Logger.Error("Error occurred while checking timed log (local) definitions. " + e.Message);
                return hasLocalLogs;
            }

            return hasLocalLogs;
        }

    /// <summary>
    /// Returns true only when a fresh download was processed. Without an update, it only repairs
    /// the "HasTimedLogs" flag when local definitions exist but the flag is off.
    /// </summary>
    public async Task<bool> PullTimedLogDefinitions()
    {
        Logger.Info("Refreshing timed log definitions from server");
        if (!await TimedLogDefinitionsNeedUpdate())
        {
            Logger.Info("No timed log definition changes detected");
            var currentLogsActive = _settingsService.GetBool("HasTimedLogs");

            if (LocalTimedLogsActive() && !currentLogsActive)
            {
                Logger.Warn("Local Timed Logs are active but inaccessible - adjusting navigation flag...");
                _settingsService.AddOrUpdate("HasTimedLogs", true);
            }

            return false;
        }

        try
        {
            var result = await _apiDataService.GetTimedLogDefinitions();
            var definitions = result.Data;

            // An empty server list sets "HasTimedLogs" to false and leaves the local definitions
            // in place.
            if (definitions.Any())
            {
                // Deletion and re-saving share one transaction, so if saving throws, the deletes
                // are rolled back with it and the catch below returns false.
                _database.RunInTransaction(() =>
                {
                        var numDefinitions = _database.TimedLogDefinitions.DeleteAll();
                    var numTasks = _database.TimedLogTaskDefinitions.DeleteAll();
                    Logger.Info($"Deleted Timed Log Tasks: {numTasks} and Definitions {numDefinitions}");
                    Logger.Info($"Saving {definitions?.Count()} new Timed Log defintions");
                    foreach (var timedLogDefinition in definitions)
                        SaveNewTimedLogDefinition(timedLogDefinition);
                });
                    
                _settingsService.AddOrUpdate("HasTimedLogs", true);
            }
            else
            {
                Logger.Info("No Timed Logs found on this location! Hiding menu option...");
                _settingsService.AddOrUpdate("HasTimedLogs", false);
            }


            // The hash is stored only for a hashable result; without a stored hash, the next check
            // reports that an update is needed and the definitions are downloaded again.
            if (result is HashableResult<IList<TimedLogDefinition>> hashableResult)
                _settingsService.AddOrUpdate("TimedLogDefinitionsHash", hashableResult.Hash, string.Empty);

            return true;
        }
        catch (Exception e)
        {
            Logger.Error("Error occurred while pulling timed log definitions. " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// With no stored hash, it returns true so the first pull always downloads. Otherwise the
    /// server decides, and an error counts as no update, so local definitions are kept.
    /// </summary>
    public async Task<bool> TimedLogDefinitionsNeedUpdate()
    {
        var hash = _settingsService.GetString("TimedLogDefinitionsHash");
        if (string.IsNullOrEmpty(hash))
            return true;

        try
        {
            return await _apiDataService.TimedLogDefinitionsNeedUpdate(hash);
        }
        catch (Exception e)
        {
            Logger.Error("Error occurred while checking timed log definitions hash. " + e.Message);
            return false;
        }
    }

    public async Task<bool> PushUnsynchronizedTimedLogs()
    {
        // Tasks marked for resend are selected even when they are already synced.
        var unsynchronizedLogTasks = _database.TimedLogTasks.Get(t => !t.IsSynced || t.ResendScheduled).ToList();

        if (unsynchronizedLogTasks.Count == 0)
        {
            Logger.Info("No timed log tasks to synchronize");
            return false;
        }

        // Only tasks with a recorded temperature are sent, so pending tasks never reach the
        // server.
        var unsynchronizedFinishedTasks = unsynchronizedLogTasks.Where(t => t.RecordedTemperature != null).ToList();
        if (unsynchronizedFinishedTasks.Count == 0)
        {
            Logger.Info("No completed timed log tasks to synchronize");
            return false;
        }

        Logger.Info($"Synchronizing {unsynchronizedFinishedTasks.Count} timed log entries");
        return await PushTimedLogData(unsynchronizedFinishedTasks);
    }

        /// <summary>
        /// Both "start" and "end" must be present, but only start filters the tasks. Every task
        /// recorded at or after it is flagged and saved one at a time, so the next
        /// PushUnsynchronizedTimedLogs includes it.
        /// </summary>
        public void ScheduleResends(Dictionary<string, DateTime> resendSchedule)
        {

            if (resendSchedule?.ContainsKey("start") == true && resendSchedule?.ContainsKey("end") == true)
            {
                var start = resendSchedule["start"];
                var res_tasks = _database.TimedLogTasks.Get(i => i.RecordedAt >= start);
                if (res_tasks == null || res_tasks.Count() < 1)
                {
                    Logger.Info("No entries found in this time period! Resend for Timedlogs: " + start.ToString() + " => aborted...");
                    return;
                }

                
                Logger.Info($"Scheduling Resend for {res_tasks.Count()} TimedLog entries");

                foreach (var task in res_tasks)
                {
                    task.ResendScheduled = true;
                    _database.TimedLogTasks.Upsert(task);
                }
            }
        }

        /// <summary>
        /// Sends the tasks in batches of at most 50 and returns true when at least one batch was
        /// accepted. A refused batch or an exception stops the loop and leaves the remaining tasks
        /// unsynced for a later push. For example, if the first batch of 50 is accepted and the
        /// next one is refused, totalPushed is 50 and the method returns true.
        /// </summary>
        private async Task<bool> PushTimedLogData(IEnumerable<TimedLogTask> dataToPush)
    {
        const int maxPushBatchSize = 50;

        var totalPushed = 0;
        Logger.Info($"Pushing data to the server in batches of {maxPushBatchSize}");
        var batches = dataToPush.Partition(maxPushBatchSize);
        foreach (var batch in batches)
        {
            try
            {
                var timedLogTasks = batch.ToList();
                    
                var pushResult = await _apiDataService.SaveTimedLogTasks(timedLogTasks);
                if(pushResult == false)
                {
                    Logger.Info("Push unsucessful, will attempt again later");
                    break;
                }

                // All tasks in one batch get the same sync time, and clearing ResendScheduled
                // takes them out of the next push.
                var syncTime = _timeService.NetworkTime;
                foreach (var timedLogTask in timedLogTasks)
                {
                    timedLogTask.IsSynced = true;
                    timedLogTask.ResendScheduled = false;
                    timedLogTask.LastSyncedDateTime = syncTime;
                }
                // If this save throws after the server accepted the batch, the tasks stay unsynced
                // locally and are sent again later.
                _database.TimedLogTasks.UpsertAll(timedLogTasks, runInTransaction: true);

                totalPushed += timedLogTasks.Count;
            }
            catch (Exception e)
            {
                Logger.Error($"Failed while pushing checklist data: " + e.Message);
                break;
            }
        }
        Logger.Info($"Pushed {totalPushed} item(s)");
        return totalPushed > 0;
    }

    /// <summary>
    /// Copies the final reading and its time onto every later task of the same run, so they count
    /// as recorded: pending queries and the purge skip them. Errors are logged and not rethrown, so
    /// the reading already saved by UpdateTimedLogTask stays.
    /// </summary>
    private void UpdateFutureLogTasks(TimedLogTask task) {
            Logger.Info(task.Name + " final temp reached!  Updating future tasks");
       
            try {
                var futureTasks = _database.TimedLogTasks.Get(t => t.UniqueTimedLogKey == task.UniqueTimedLogKey && t.TriggerTime > task.TriggerTime);
                var allTasks = _database.TimedLogTasks.Get(t => t.UniqueTimedLogKey == task.UniqueTimedLogKey);
               foreach(var futureTask in futureTasks)
                {
                    futureTask.RecordedTemperature = task.RecordedTemperature;
                    futureTask.RecordedAt = task.RecordedAt;
                    _database.TimedLogTasks.Upsert(futureTask);
                }
                Logger.Info($"Timed Log Tasks Auto-Filled: {futureTasks?.Count()}");
                Logger.Info($"Canceling Remaining Task Alerts...");
              // Notifications are cancelled for every task of the run, including earlier ones and
              // the one just recorded.
              foreach(var canceledTask in allTasks)
                {
                    _notificationService.Cancel(canceledTask);
                }
                Logger.Info($"Timed Log Alerts Canceled: {allTasks?.Count()}");
            }
            catch(Exception e){
                Logger.Error($"Issue encountered when updating Timed Log Tasks: {e}");
            }

        }
    }
}
