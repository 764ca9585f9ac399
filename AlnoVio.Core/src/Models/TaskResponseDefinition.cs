/*
 * Stores one response option defined for a task, linked by the local TaskId and the external task
 * id. Its images are held in memory only.
 */
using AlnoVio.Core.Data;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;

namespace AlnoVio.Core.Models
{
    public class TaskResponseDefinition : EntityBase
    {
        /// <summary>
        /// Not unique, so one task can have many response definitions.
        /// </summary>
        [Indexed(Unique = false)]
        public int TaskId { get; set; }

        [Indexed(Unique = false)]
        public string ExternalTaskId { get; set; }

        public string ExternalResponseId { get; set; }

        public string ResponseTitle { get; set; }

        public string ResponseDescription { get; set; }

        public DateTime CreatedAt { get; set; }

        [Ignore]
        public IList<TaskResponseImage> Images { get; set; }
    }
}
