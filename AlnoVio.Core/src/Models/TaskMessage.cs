/*
 * Holds the texts of a task's message: its external task id, optional date, title, description and
 * comments.
 */
using AlnoVio.Core.Data;
using System;

namespace AlnoVio.Core.Models
{
    public class TaskMessage : EntityBase
    {
        public string ExternalTaskId { get; set; }

        public DateTime? Date { get; set; }

        public string Description { get; set; }

        public string Title { get; set; }

        public string Comments { get; set; }
    }
}
