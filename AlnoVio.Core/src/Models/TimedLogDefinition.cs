/*
 * Stores a timed log definition, found by its indexed external id, with a name and a log type. Its
 * localized names and tasks are held in memory only. DisplayName gives the name followed by the
 * log type in parentheses.
 */
using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class TimedLogDefinition : EntityBase
    {
        [Indexed()]
        public string ExternalId { get; set; }

        public TimedLogType LogType { get; set; }
        
        public string Name { get; set; }

        [Ignore()]
        public IList<LocalTimedLogName> LocalizedNames { get; set; }
        
        /// <summary>
        /// Marked [Ignore] so the computed text is not stored. It reads as Name followed by the
        /// LogType enum name in parentheses.
        /// </summary>
        [Ignore()]
        public string DisplayName { get { return ToString(); } }

        public override string ToString()
        {
            return $"{Name} ({LogType})";
        }

        [Ignore()]
        public IList<TimedLogTaskDefinition> Tasks { get; set; }
     }
}
