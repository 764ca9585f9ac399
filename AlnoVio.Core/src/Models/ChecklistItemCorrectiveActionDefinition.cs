using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Defines a checklist item's corrective action.
    /// </summary>
    public class ChecklistItemCorrectiveActionDefinition : EntityBase
    {
        #region Db / Entity Properties
        /// <summary>
        /// Gets or sets the checklist item definition identifier.
        /// </summary>
        /// <value>The checklist item definition identifier.</value>
        [Indexed]
        public int ChecklistItemDefinitionId { get; set; }

        /// <summary>
        /// Gets or sets the Assessment Item ID, for Assessments.
        /// </summary>
        /// <value>The Assessment Item ID.</value>
        [Indexed]
        public int AssessmentItemDefinitionId { get; set; }

        /// <summary>
        /// Gets or sets the external identifier.
        /// </summary>
        /// <value>The external identifier.</value>
        public string ExternalId { get; set; }

        /// <summary>
        /// Gets or sets whether or not this checklist definition is an assessment.
        /// </summary>
        /// <value>Whether or not this checklist definition is an assessment.</value>
		public bool IsAssessment { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the localized descriptions.
        /// </summary>
        /// <value>The localized descriptions.</value>
        [Ignore]
        public IList<LocalChecklistItemCorrectiveActionDescription> LocalizedDescriptions { get; set; }

        /// <summary>
        /// Gets or sets the location identifier.
        /// </summary>
        /// <value>The location identifier.</value>
        public int Location { get; set; }
        #endregion

        #region Transient Entity Properties

        #endregion

        #region Methods

        /// <summary>
        /// Converts to corrective action.
        /// </summary>
        /// <returns>The corrective action.</returns>
        /// <param name="checklistItemId">Checklist item identifier.</param>
        public ChecklistItemCorrectiveAction ToChecklistItemCorrectiveAction(int checklistItemId)
        {
            // IsAssessment and AssessmentItemDefinitionId are not carried over. The new action
            // takes the caller's checklist item id instead of this definition's ids.
            return new ChecklistItemCorrectiveAction
            {
                ChecklistItemId = checklistItemId,
                Description = this.Description,
                ExternalId = this.ExternalId,
                Location = this.Location
            };
        }

        #endregion
    }
}
