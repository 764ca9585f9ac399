/*
 * Maps the XML checklist definitions, read by XmlSerializer, onto ChecklistDefinition and
 * ChecklistItemDefinition models. The root holds list objects, each list holds item objects, and
 * each layer converts its own children. A missing array at any level becomes an empty list, except
 * item options, which stay null.
 */
namespace AlnoVio.Core.Services.ApiModels
{
    using AlnoVio.Core.Models;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// The cached checklist definitions document: a root &lt;lists&gt; with repeated &lt;list&gt;
    /// elements, each holding its &lt;items&gt;. Modelled on TimedLogDefinitionsResponse.
    /// </summary>
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "lists")]
    public class ChecklistDefinitionsResponse
    {
        /// <summary>
        /// Each repeated list element sits directly under the root, with no wrapping element.
        /// </summary>
        [XmlElement("list")]
        public ApiChecklistDefinition[] list { get; set; }

        public IList<ChecklistDefinition> ToChecklistDefinitions()
        {
            // A document with no list elements gives an empty list, not null.
            return list?.Select(l => l.ToChecklistDefinition()).ToList() ?? new List<ChecklistDefinition>();
        }
    }

    [XmlType(AnonymousType = true)]
    public class ApiChecklistDefinition
    {
        [XmlElement("listId")]
        public int listId { get; set; }

        [XmlElement("name")]
        public string name { get; set; }

        /// <summary>
        /// The item elements are read from inside a wrapping items element.
        /// </summary>
        [XmlArrayItem("item", IsNullable = false)]
        public ApiChecklistItemDefinition[] items { get; set; }

        public ChecklistDefinition ToChecklistDefinition()
        {
            return new ChecklistDefinition
            {
                ChecklistExternalId = listId,
                Name = name,
                Items = items?.Select(i => i.ToChecklistItemDefinition()).ToList() ?? new List<ChecklistItemDefinition>()
            };
        }
    }

    [XmlType(AnonymousType = true)]
    public class ApiChecklistItemDefinition
    {
        [XmlElement("itemId")]
        public string itemId { get; set; }

        [XmlElement("name")]
        public string name { get; set; }

        [XmlElement("type")]
        public string type { get; set; }

        [XmlElement("required")]
        public bool required { get; set; }

        [XmlElement("minimum")]
        public string minimum { get; set; }

        [XmlElement("maximum")]
        public string maximum { get; set; }

        [XmlArrayItem("option", IsNullable = false)]
        public string[] options { get; set; }

        public ChecklistItemDefinition ToChecklistItemDefinition()
        {
            // Underscores are dropped and case is ignored, so "multiple_choice" matches a member
            // named MultipleChoice. A missing or unknown type does not throw; it leaves itemType
            // at the enum's default value.
            System.Enum.TryParse(type?.Replace("_", string.Empty), true, out ChecklistItemType itemType);
            return new ChecklistItemDefinition
            {
                ExternalId = itemId,
                Name = name,
                Type = itemType,
                Required = required,
                MinimumAllowedValue = ParseLimit(minimum),
                MaximumAllowedValue = ParseLimit(maximum),
                MultipleChoiceOptions = options?.Select(o => new MultipleChoiceOption
                {
                    Name = o,
                    LocalNames = new List<LocalMultipleChoiceName>()
                }).ToList()
            };
        }

        static double? ParseLimit(string value)
        {
            // Invariant culture, so "41.5" parses and "41,5" does not. An empty, missing or
            // non-numeric limit becomes null, which NumericChecklistValue treats as no bound.
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var limit) ? limit : (double?)null;
        }
    }
}
