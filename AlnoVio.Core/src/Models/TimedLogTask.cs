/*
 * One scheduled reading of a timed log, created from a task definition, that stores the target and
 * recorded temperatures, the employee, a comment and sync state. It also acts as an ISchedulable
 * alert. The alert members are computed getters marked [Ignore], so they are not stored:
 * Identifier follows Id, TriggerDate mirrors TriggerTime, and Body is the task's Name.
 */
using SQLite;
using System;
using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models {
    public class TimedLogTask : EntityBase, ISchedulable {
        public string ExternalTimedLogId { get; set; }
        public string ExternalTaskId { get; set; }

        [Indexed]
        public int TimedLogDefinitionId { get; set; }

        [Indexed]
        public int TimedLogTaskDefinitionId { get; set; }
        /// <summary>
        /// Carries the key passed to CreateTimedLogTask, shared by the tasks created from one run
        /// of a log.
        /// </summary>
        public string UniqueTimedLogKey { get; set; }
        public bool IsStart { get; set; }
        public string Name { get; set; }
        public TimedLogType LogType { get; set; }
        public DateTime TriggerTime { get; set; }
        /// <summary>
        /// Nullable, unlike TargetTemperature.
        /// </summary>
        public double? RecordedTemperature { get; set; }
        public double TargetTemperature { get; set; }
        public DateTime RecordedAt { get; set; }
        public string Employee { get; set; }
        public string ProductType { get; set; }
        public string Comment { get; set; }
        public bool ResendScheduled { get; set; }
        public bool IsSynced { get; set; }
        public DateTime? LastSyncedDateTime { get; set; }

        public string BuildDescriptiveName () {
            return string.Format ("{0}", Name);
        }

        /// <summary>
        /// True from startingBufferMins before TriggerTime onward, with no upper limit. With
        /// TriggerTime 09:00 and a buffer of 15 it turns active at 08:45 and stays active after
        /// 09:00. A negative buffer delays the start instead.
        /// </summary>
        public bool IsActive (DateTime now, int startingBufferMins) {
            return TriggerTime.AddMinutes (-startingBufferMins) <= now;
        }

        [Ignore]
        public string Type { get { return "TimedLog"; } }

        /// <summary>
        /// Built from Id, so it only tells rows apart once each row has its own Id.
        /// </summary>
        [Ignore]
        public string Identifier { get { return string.Format ("TimedLog:{0}", Id); } }

        /// <summary>
        /// Always true, since TriggerTime is not nullable.
        /// </summary>
        [Ignore]
        public bool IsSchedulable { get { return true; } }

        [Ignore]
        public DateTime? TriggerDate { get { return TriggerTime; } }

        /// <summary>
        /// Read from the app resources on each access.
        /// </summary>
        [Ignore]
        public string Title { get { return Resources.AppResources.ChecklistDueAlertTitle; } }

        [Ignore]
        public string SubTitle { get { return null; } }

        [Ignore]
        public string Body { get { return BuildDescriptiveName (); } }
    }
}
