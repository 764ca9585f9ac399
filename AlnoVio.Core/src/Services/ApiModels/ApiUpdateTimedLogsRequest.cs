/*
 * Wraps timed log tasks in a timedLogPackage body, and each converted task is written as a
 * timedLog element directly under the root.
 */
namespace AlnoVio.Core.Services.ApiModels
{
    using AlnoVio.Core.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "timedLogPackage")]
    public class ApiUpdateTimedLogsRequest
    {
        [XmlElement("timedLog")]
        public ApiTimedLogTaskData[] timedLogs { get; set; }

        public static ApiUpdateTimedLogsRequest CreateFromTimedLogTasks(IEnumerable<TimedLogTask> tasks)
        {
            if (tasks == null) throw new ArgumentNullException(nameof(tasks));

            // ToArray runs the conversion immediately, once per task, and an empty sequence gives
            // a root with no children.
            var timedLogs = tasks.Select(ApiTimedLogTaskData.CreateFromTimedLogTask).ToArray();

            return new ApiUpdateTimedLogsRequest
            {
                timedLogs = timedLogs
            };
        }
    }
}
