/*
 * Records a response made to a task, with its texts, group, creation time and sync state. It is
 * linked to the task by the local definition id and the external task id, and its images are held
 * in memory only.
 */
using AlnoVio.Core.Data;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;

namespace AlnoVio.Core.Models
{
    public class TaskResponseEntry : EntityBase
    {
        /// <summary>
        /// Not unique, so many response entries can point at the same task definition.
        /// </summary>
        [Indexed(Unique = false)]
        public int TaskDefinitionId { get; set; }

        [Indexed(Unique = false)]
        public string ExternalTaskId { get; set; }

        public string ExternalResponseId { get; set; }

        public string ResponseTitle { get; set; }

        public string GroupId { get; set; }

        public string ResponseDescription { get; set; }

        public DateTime CreatedAt { get; set; }

        public bool IsSynced { get; set; }

        public DateTime LastSyncedDateTime { get; set; }

        [Ignore]
        public IList<TaskResponseImage> Images { get; set; }

    }
}
