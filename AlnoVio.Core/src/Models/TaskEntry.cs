/*
 * Stores a task entry made on the device, with its texts, creation time and sync state. Its images
 * are held in memory only.
 */
using AlnoVio.Core.Data;
using SQLite;
using System;
using System.Collections.Generic;

namespace AlnoVio.Core.Models
{
    public class TaskEntry : EntityBase
    {
        /// <summary>
        /// A unique index, so each ExternalTaskId can have only one entry.
        /// </summary>
        [Indexed(Unique = true)]
        public string ExternalTaskId { get; set; }

        public string TaskTitle { get; set; }

        public string TaskDescription { get; set; }

        public string GroupId { get; set; }

        public DateTime CreatedAt { get; set; }

        public string Comments { get; set; }

        public bool IsSynced { get; set; }

        public DateTime LastSyncedDateTime { get; set; }

        [Ignore]
        public IList<TaskImage> Images { get; set; }

    }
}
