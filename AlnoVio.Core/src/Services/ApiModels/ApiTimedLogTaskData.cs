/*
 * Flattens a recorded TimedLogTask into string and bool fields that XmlSerializer writes as child
 * elements. All conversion happens in CreateFromTimedLogTask, so every field already holds its
 * wire text before serializing. Each property's element name matches the property name.
 */
namespace AlnoVio.Core.Services.ApiModels
{
    using AlnoVio.Core.Models;
    using System;
    using System.Globalization;
    using System.Xml.Serialization;

    /// <summary>
    /// One recorded timed log step, sent as a &lt;timedLog&gt; element. Numbers use the invariant
    /// culture and times are ISO 8601; an unrecorded temperature is left out.
    /// </summary>
    [XmlType(AnonymousType = true)]
    public class ApiTimedLogTaskData
    {
        [XmlElement("listId")]
        public string listId { get; set; }

        [XmlElement("taskId")]
        public string taskId { get; set; }

        [XmlElement("logKey")]
        public string logKey { get; set; }

        [XmlElement("name")]
        public string name { get; set; }

        [XmlElement("logType")]
        public string logType { get; set; }

        [XmlElement("isStart")]
        public bool isStart { get; set; }

        [XmlElement("triggerTime")]
        public string triggerTime { get; set; }

        [XmlElement("targetTemperature")]
        public string targetTemperature { get; set; }

        [XmlElement("temperature")]
        public string temperature { get; set; }

        [XmlElement("recordedAt")]
        public string recordedAt { get; set; }

        [XmlElement("employee")]
        public string employee { get; set; }

        [XmlElement("productType")]
        public string productType { get; set; }

        [XmlElement("comment")]
        public string comment { get; set; }

        /// <summary>
        /// Expects a non-null task; TriggerTime, TargetTemperature and RecordedAt are formatted
        /// directly, and only RecordedTemperature may be missing.
        /// </summary>
        public static ApiTimedLogTaskData CreateFromTimedLogTask(TimedLogTask task)
        {
            // The log type is sent as its enum member name in lower case. Both times use the "o"
            // round-trip format, which keeps fractional seconds and any offset. A null
            // RecordedTemperature leaves temperature null, so XmlSerializer writes no temperature
            // element.
            return new ApiTimedLogTaskData
            {
                listId = task.ExternalTimedLogId,
                taskId = task.ExternalTaskId,
                logKey = task.UniqueTimedLogKey,
                name = task.Name,
                logType = task.LogType.ToString().ToLowerInvariant(),
                isStart = task.IsStart,
                triggerTime = task.TriggerTime.ToString("o", CultureInfo.InvariantCulture),
                targetTemperature = task.TargetTemperature.ToString(CultureInfo.InvariantCulture),
                temperature = task.RecordedTemperature?.ToString(CultureInfo.InvariantCulture),
                recordedAt = task.RecordedAt.ToString("o", CultureInfo.InvariantCulture),
                employee = task.Employee,
                productType = task.ProductType,
                comment = task.Comment
            };
        }
    }
}
