/*
 * Stores a task definition, keyed uniquely by its external task id, with title, description,
 * group, comments and creation time. Its images and responses are held in memory only, through
 * lists marked [Ignore].
 */
using AlnoVio.Core.Data;
using SQLite;
using System;
using System.Collections.Generic;

namespace AlnoVio.Core.Models
{
	public class TaskDefinition : EntityBase
	{
        /// <summary>
        /// A unique index, so the same ExternalTaskId cannot be stored twice.
        /// </summary>
        [Indexed(Unique = true)]
		public string ExternalTaskId { get; set; }

		public string TaskTitle { get; set; }

		public string TaskDescription { get; set; }

		public string GroupId { get; set; }

	    public string ResponseActionAnswerId { get; set; }

		public DateTime CreatedAt { get; set; }

        [Ignore]
        public IList<TaskImage> Images { get; set; }

        [Ignore()]
        public IList<TaskResponseDefinition> TaskResponses { get; set; }
        public string Comments { get; set; }
      }
}
