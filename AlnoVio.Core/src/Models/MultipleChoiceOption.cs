/*
 * Stores one multiple-choice option as an SQLite row, indexed by checklist-item and
 * assessment-item definition ids.
 */
using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    public class MultipleChoiceOption : EntityBase
    {
        [Indexed]
        public int ChecklistItemDefinitionId { get; set; }

        [Indexed]
        public int AssessmentItemDefinitionId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Not a table column, so loading a row leaves it unset.
        /// </summary>
        [Ignore]
        public IList<LocalMultipleChoiceName> LocalNames { get; set; }

        public int Location { get; set; }
    }
}
