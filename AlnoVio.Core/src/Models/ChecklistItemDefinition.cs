using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Defines an individual checklist item.
    /// </summary>
    public class ChecklistItemDefinition : EntityBase
    {
        /// <summary>
        /// Gets or sets the checklist definition identifier.
        /// </summary>
        /// <value>The definition identifier.</value>
        [Indexed]
        public int ChecklistDefinitionId { get; set; }

        #region Checklist Management

        /// <summary>
        /// Gets or sets the required.
        /// </summary>
        /// <value>The required.</value>
        public bool Required { get; set; }

        /// <summary>
        /// Gets or sets whether the item is for an Assessments.
        /// </summary>
        /// <value>The Assessments Flag.</value>
		public bool IsAssessment { get; set; }

        /// <summary>
        /// Gets or sets the Checklist Question ID.
        /// </summary>
        /// <value>The Question ID.</value>
        public string QuestionStringId { get; set; }

        /// <summary>
        /// Gets or sets the Assessment ID.
        /// </summary>
        /// <value>The Assessment ID.</value>
        public int AssessmentId { get; set; }

        /// <summary>
        /// Gets or sets the Occurrence date/time for this Checklist Item.
        /// </summary>
        /// <value>The Occurrence Date.</value>
        public string Occurrence { get; set; }

        /// <summary>
        /// Gets or sets the Assessment Element's ID.
        /// </summary>
        /// <value>The Assessment ID.</value>
        [Indexed]
        public string AssessmentStringId { get; set; }

        /// <summary>
        /// Gets or sets the Checklist Item's Category ID
        /// </summary>
        /// <value>The Checklist Item Category ID</value>
        public string CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        /// <value>The priority.</value>
        public string Priority { get; set; }

        /// <summary>
        /// Gets or sets the Checklist Item's Ordinal
        /// </summary>
        public string Ordinal { get; set; }

        #endregion

        #region Transient Entity Properties

        #endregion

        #region Localization

        /// <summary>
        /// Gets or sets the localized names.
        /// </summary>
        /// <value>The localized names.</value>
        [Ignore]
        public IList<LocalChecklistItemName> LocalizedNames { get; set; }

        #endregion

        #region Db / Entity Properties
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public ChecklistItemType Type { get; set; }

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
        public IList<LocalChecklistItemDescription> LocalizedDescriptions { get; set; }

        /// <summary>
        /// Gets or sets the image identifier.
        /// </summary>
        /// <value>The image identifier.</value>
        public string ImageId { get; set; }

        /// <summary>
        /// Gets or sets the URL or source address for the image preview.
        /// </summary>
        /// <value>The URL for the image preview.</value>
        public string ImageUrl { get; set; }

        /// <summary>
        /// Gets or sets the image extension foles (ie .png, .jpg etc).
        /// </summary>
        /// <value>The image extension.</value>
        public string ListItemImageExtension { get; set; }

        /// <summary>
        /// Gets or sets the file name for preview image.
        /// </summary>
        [Ignore]
        public string ListItemImageFileName { get; set; }

        /// <summary>
        /// Gets or sets the S3 key for preview image preview.
        /// </summary>
        [Ignore]
        public string ListItemImageS3Key { get; set; }

        /// <summary>
        /// Gets or sets MIME content type for preview image.
        /// </summary>
        [Ignore]
        public string ListItemImageContentType { get; set; }

        /// <summary>
        /// Gets or sets the eTag value for the preview image.
        /// </summary>
        [Ignore]
        public string ListItemImageETag { get; set; }

        /// <summary>
        /// Gets or sets the external identifier.
        /// </summary>
        /// <value>The external identifier.</value>
        public string ExternalId { get; set; }

        /// <summary>
        /// Gets or sets the version identifier.
        /// </summary>
        /// <value>The version identifier.</value>
        public int VersionId { get; set; }

        /// <summary>
        /// Gets or sets the minimum allowed value.
        /// </summary>
        /// <value>The minimum allowed value.</value>
        public double? MinimumAllowedValue { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowed value.
        /// </summary>
        /// <value>The maximum allowed value.</value>
        public double? MaximumAllowedValue { get; set; }

        /// <summary>
        /// Gets or sets the corrective actions.
        /// </summary>
        /// <value>The corrective actions.</value>
        [Ignore]
        public ICollection<ChecklistItemCorrectiveActionDefinition> CorrectiveActions { get; set; }

        /// <summary>
        /// Gets or sets the location identifier.
        /// </summary>
        /// <value>The location identifier.</value>
        public int Location { get; set; }

        /// <summary>
        /// Gets or sets the multiple choice options.
        /// </summary>
        /// <value>The multiple choice options.</value>
        [Ignore]
        public IList<MultipleChoiceOption> MultipleChoiceOptions { get; set; }

        // Questions/Corrective Actions configuration flags
        public bool TaskCreator { get; set; }
        /// <summary>
        /// Copied onto each ChecklistItem by CreateChecklistItemInstance.
        /// </summary>
        public bool CorrectiveActionText { get; set; }
        public bool CorrectiveActionImage { get; set; }
        public bool CorrectiveActionTextRequired { get; set; }
        public bool CorrectiveActionImageRequired { get; set; }

        /// <summary>
        /// Carried to the item and used there when a Boolean value is built.
        /// </summary>
        public bool IsBooleanReversed { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the checklist item instance.
        /// </summary>
        /// <returns>The checklist item instance.</returns>
        public ChecklistItem CreateChecklistItemInstance()
        {
            // DefinitionId links the new item back to this definition's local Id. ChecklistId is
            // left unset for the caller to fill in. Each call makes a new RetryRecords list, so
            // instances never share one.
            return new ChecklistItem
            {
                DefinitionId = this.Id,
                CategoryId = this.CategoryId,
                AssessmentId = this.AssessmentId,
                AssessmentStringId = this.AssessmentStringId,
				IsAssessment = this.IsAssessment,
                Priority = this.Priority,
                QuestionStringId = this.QuestionStringId,
                Name = this.Name,
                Type = this.Type,
                Required = this.Required,
                RetryRecords = new List<RetryRecord>(),
                Description = this.Description,
				ImageId = this.ImageId,
				ImageExtension = this.ListItemImageExtension,
                ExternalId = this.ExternalId,
                MinimumAllowedValue = this.MinimumAllowedValue,
                MaximumAllowedValue = this.MaximumAllowedValue,
                IsInputNA = false,
                Location = this.Location,
                VersionId = this.VersionId,
                TaskCreator = this.TaskCreator,
                CorrectiveActionText = this.CorrectiveActionText,
                CorrectiveActionImage = this.CorrectiveActionImage,
                CorrectiveActionTextRequired = this.CorrectiveActionTextRequired,
				CorrectiveActionImageRequired = this.CorrectiveActionImageRequired,
				IsBooleanReversed = this.IsBooleanReversed,
				};
        }

        #endregion
    }
}
