/*
 * Turns the lists document into TimedLogDefinition models. XmlSerializer fills one
 * ApiTimedLogDefinition for each list element, with its task entries inside a tasks wrapper.
 * ToTimedLogDefinitions then converts each list and, inside it, each task. Unknown log types and
 * numbers that fail to parse are logged as warnings and replaced by Cooling or 0 instead of
 * throwing.
 */
namespace AlnoVio.Core.Services.ApiModels
{
    using AlnoVio.Core.Models;
    using AlnoVio.Logging;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Serialization;

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "lists")]
    public class TimedLogDefinitionsResponse
    {
        [XmlElement("list")]
        public ApiTimedLogDefinition[] list { get; set; }

        public IList<TimedLogDefinition> ToTimedLogDefinitions()
        {
            // A document with no list elements yields an empty list, not null.
            return list?.Select(l => l.ToTimedLogDefinition()).ToList() ?? new List<TimedLogDefinition>();
        }
    }

    [XmlType(AnonymousType = true)]
    public class ApiTimedLogDefinition
    {
        [XmlElement("listId")]
        public string listId { get; set; }

        [XmlElement("name")]
        public string name { get; set; }

        [XmlElement("logType")]
        public string logType { get; set; }

        /// <summary>
        /// No XmlArray name is given, so the wrapper element takes the property name tasks and each
        /// child is a task element; a missing wrapper becomes an empty task list.
        /// </summary>
        [XmlArrayItem("task", IsNullable = false)]
        public ApiTimedLogTaskDefinition[] tasks { get; set; }

        public TimedLogDefinition ToTimedLogDefinition()
        {
            return new TimedLogDefinition
            {
                ExternalId = listId,
                Name = name,
                LogType = ParseLogType(logType),
                Tasks = tasks?.Select(t => t.ToTimedLogTaskDefinition()).ToList() ?? new List<TimedLogTaskDefinition>()
            };
        }

        /// <summary>
        /// Matching ignores case, so "warming" gives Warming, and any other text such as "FREEZING"
        /// logs a warning and becomes Cooling.
        /// </summary>
        private TimedLogType ParseLogType(string value)
        {
            switch (value.ToUpper())
            {
                case "COOLING": return TimedLogType.Cooling;
                case "WARMING": return TimedLogType.Warming;
                default:
                    Logger.Warn("Unsupported timed log type: " + value);
                    return TimedLogType.Cooling;
            }   
            
        }
    }

    [XmlType(AnonymousType = true)]
    public class ApiTimedLogTaskDefinition
    {
        [XmlElement("taskId")]
        public string taskId { get; set; }

        [XmlElement("triggerTime")]
        public string triggerTime { get; set; }

        [XmlElement("targetTemperature")]
        public string targetTemperature { get; set; }

        public TimedLogTaskDefinition ToTimedLogTaskDefinition()
        {
            return new TimedLogTaskDefinition
            {
                ExternalId = taskId,
                TargetTemperature = ParseTemperature(targetTemperature),
                TriggerTime = ParseTriggerTime(triggerTime)
            };
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture accepts signs, a dot as the decimal point,
        /// thousands commas and exponents, so "-18.5" gives -18.5 and "1,024" gives 1024; on
        /// failure the out value stays 0.
        /// </summary>
        private double ParseTemperature(string value)
        {
            if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var temp))
            {
                Logger.Warn("Unsupported temperature value: " + value);
            }

            return temp;
        }

        /// <summary>
        /// This parse uses the invariant culture, like the temperature. A failed parse returns 0.
        /// </summary>
        private double ParseTriggerTime(string value)
        {
            // Float plus AllowThousands accepts whitespace, a sign, a decimal point, an exponent
            // and commas, but no currency symbols or parentheses, so "1.5e3" gives 1500 and
            // "1,800" gives 1800.
            if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var time))
            {
                Logger.Warn("Unsupported trigger time value: " + value);
            }

            return time;
        }
    }
}
