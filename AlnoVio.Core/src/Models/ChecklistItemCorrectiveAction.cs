using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Corrective checklist item action.
    /// </summary>
    public class ChecklistItemCorrectiveAction : EntityBase
    {
        #region Db / Entity Properties
        /// <summary>
        /// Gets or sets the checklist item identifier.
        /// </summary>
        /// <value>The checklist item identifier.</value>
        [Indexed]
        public int ChecklistItemId { get; set; }

        /// <summary>
        /// Gets or sets the external ID.
        /// </summary>
        /// <value>The external ID.</value>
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
        /// Gets or sets the location identifier.
        /// </summary>
        /// <value>The location identifier.</value>
        public int Location { get; set; }
        #endregion

        #region Transient Entity Properties
        #endregion

        #region Methods
        #endregion
    }
}
