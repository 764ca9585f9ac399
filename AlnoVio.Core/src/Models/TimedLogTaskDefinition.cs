/*
 * A template for one task within a timed log, holding its trigger offset and target temperature,
 * and tied to a TimedLogDefinition by id. CreateTimedLogTask builds a TimedLogTask for one run of
 * the log, copying ids and names from this template and from the log definition passed in.
 */
using System;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class TimedLogTaskDefinition : EntityBase
    {
        public string ExternalId { get; set; }

        [Indexed()]
        public int TimedLogDefinitionId { get; set; }
        /// <summary>
        /// An offset in hours from the log's start, and fractions are allowed: 1.5 means 90 minutes
        /// later.
        /// </summary>
        public double TriggerTime { get; set; }
        public double TargetTemperature { get; set; }

        /// <summary>
        /// The task's TriggerTime is timedLogStart plus TriggerTime hours, so a start of 08:00 with
        /// 2.25 gives 10:15. The recorded temperature, the employee, the comment and the sync
        /// fields keep their defaults. A null logDef throws ArgumentNullException before anything
        /// is built.
        /// </summary>
        public TimedLogTask CreateTimedLogTask(TimedLogDefinition logDef, string uniqueTimedLogKey, DateTime timedLogStart, string productType)
        {
            if (logDef == null)
                throw new ArgumentNullException("logDef");
                        
            return new TimedLogTask()
            {
                TimedLogTaskDefinitionId = Id,
                TimedLogDefinitionId = logDef.Id,
                UniqueTimedLogKey = uniqueTimedLogKey,
                ExternalTaskId = ExternalId,
                ExternalTimedLogId = logDef.ExternalId,
                Name = logDef.Name,
                ProductType = productType,
                LogType = logDef.LogType,
                TargetTemperature = TargetTemperature,
                TriggerTime = timedLogStart.AddHours(TriggerTime)
            };
        }

    }
}
