/*
 * A schedulable entry for a sync. Identifier joins the type name and Id, so Id 7 gives
 * "ScheduledSync:7". The entry counts as schedulable only while TriggerDate has a value.
 */
using System;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class ScheduledSync : ISchedulable
    {
        public int Id { get; set; }

        public string Type { get { return "ScheduledSync"; } }


        public string Identifier { get { return string.Format("ScheduledSync:{0}", Id); } }

        public bool IsSchedulable { get { return TriggerDate.HasValue; } }

        public DateTime? TriggerDate { get; set; }



        public string Title { get; set; }

        public string SubTitle { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Marked [Ignore], so it is not a column in the SQLite table.
        /// </summary>
        [Ignore()]
        public string ProductType { get; set; }
    }
}
