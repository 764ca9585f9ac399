using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Defines an individual checklist item.
    /// </summary>
    public class ChecklistItem : EntityBase
    {
        /// <summary>
        /// Gets or sets the Assessment ID.
        /// </summary>
        /// <value>The AssessmentId</value>
        public int AssessmentId { get; set; }
        /// <summary>
        /// Gets or sets whether this checklist definition is an assessment.
        /// </summary>
        /// <value>Whether this is an assessment.</value>
		public bool IsAssessment { get; set; }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        /// <value>The priority.</value>
        public string Priority { get; set; }

        /// <summary>
        /// Gets or sets the Checklist Item Category ID
        /// </summary>
        /// <value>The Checklist Item Category ID</value>
        public string CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the Checklist Item's Organization ID
        /// </summary>
        public string Organization { get; set; }

        /// <summary>
        /// Gets or sets the checklist question ID.
        /// </summary>
        /// <value>The Question ID.</value>
        public string QuestionStringId { get; set; }

        /// <summary>
        /// Gets or sets the Assessment ID.
        /// </summary>
        /// <value>The Assessment ID.</value>
        [Indexed]
        public string AssessmentStringId { get; set; }

        /// <summary>
        /// Gets or sets the Completion Status ID for an Assessment.
        /// </summary>
        /// <value>The status identifier for an Assessment.</value>
        public int AssessmentCompletionStatusId { get; set; }

        /// <summary>
        /// Gets or sets the CorrectiveComment
		/// AKA What specifically was the question?
        /// </summary>
        /// <value>The identifier corrective comment</value>
        public string CorrectiveComment { get; set; }

        /// <summary>
        /// Gets or sets the date completed.
        /// </summary>
        /// <value>The date completed.</value>
        public System.DateTime? CompletedDateTime { get; set; }

		/// <summary>
		/// Stored alongside CompletedDateTime without conversion here; the caller keeps the two in
		/// step.
		/// </summary>
		public System.DateTime? CompletedDateTimeUtc { get; set; }
		/// <summary>
		/// Gets or sets the checklist identifier.
		/// </summary>
		/// <value>The checklist identifier.</value>
		[Indexed]
        public int ChecklistId { get; set; }

        /// <summary>
        /// Gets or sets the checklist definition identifier.
        /// </summary>
        /// <value>The definition identifier.</value>
        public int DefinitionId { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the image identifier.
        /// </summary>
        /// <value>The image identifier.</value>
        public string ImageId { get; set; }

        /// <summary>
        /// Gets or sets the image extension foles (ie .png, .jpg etc).
        /// </summary>
        /// <value>The image extension.</value>
        public string ImageExtension { get; set; }

        /// <summary>
        /// Gets or sets the external identifier.
        /// </summary>
        /// <value>The external identifier.</value>
        public string ExternalId { get; set; }

		/// <summary>
		/// Gets or sets the external interval identifier.
		/// </summary>
		/// <value>The external interval identifier.</value>
		public string ExternalIntervalId { get; set; }

        /// <summary>
        /// Gets or sets the version identifier.
        /// </summary>
        /// <value>The version identifier.</value>
        public int VersionId { get; set; }

        /// <summary>
        /// Gets or sets the unique checklist key (placeholder for audit detail ID).
        /// </summary>
        /// <value>The unique checklist key.</value>
        public string UniqueChecklistKey { get; set; }

        /// <summary>
        /// flag to indicate if this item is completed yet
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Value representing if we are in spec or not. 
        /// </summary>
        public InSpecStatus IsInSpec { get; set; }

        /// <summary>
        /// flag to indicate if this item has a defined N/A option
        /// </summary>
        public bool IsInputNA { get; set; }

        /// <summary>
        /// Gets the status derived from the completion and spec flags
        /// </summary>
        public ChecklistItemStatus Status
        {
            // Only the completion flag and spec status decide the status. IsInputNA and RetryCount
            // are not used.
            get
            {
                // A completed item counts as a success only when it is exactly InSpec. Every other
                // InSpecStatus value counts as a failure.
                if (this.IsCompleted)
                {
                    return this.IsInSpec == InSpecStatus.InSpec ? ChecklistItemStatus.CompletedSuccess : ChecklistItemStatus.CompletedFailure;
                }
                else
                {
                    // Incomplete items report New whatever their IsInSpec value.
                    return ChecklistItemStatus.New;
                }
            }
        }

        /* FLAGS */

        public bool CompleteInSpec
        {
            // Same rule as Status returning CompletedSuccess, exposed as a bool for binding.
            get
            {
                return this.IsCompleted && this.IsInSpec == InSpecStatus.InSpec;
            }
        }

        /// <summary>
        /// Gets or sets the location identifier.
        /// </summary>
        /// <value>The location identifier.</value>
        public int Location { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowed value.
        /// </summary>
        /// <value>The maximum allowed value.</value>
        public double? MaximumAllowedValue { get; set; }

        /// <summary>
        /// Gets or sets the minimum allowed value.
        /// </summary>
        /// <value>The minimum allowed value.</value>
        public double? MinimumAllowedValue { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets whether or not this item is required for checklist completion.
        /// </summary>
        /// <value><c>true</c> if required; otherwise, <c>false</c>.</value>
        public bool Required { get; set; }

        /// <summary>
        /// Gets or sets the number of retries used to result in the value for the the item.
        /// </summary>
        /// <value>The retry count.</value>
        public int RetryCount { get; set; }

        /// <summary>
        /// Gets or sets an array of retry count, images and commends
        /// </summary>
        /// <value>The array of retry information for a checklist item.</value>
        [Ignore]
        public List<RetryRecord> RetryRecords { get; set; }
        /// <summary>
        /// Gets or sets the Checklist Item type.
        /// </summary>
        /// <value>The type.</value>
        public ChecklistItemType Type { get; set; }

        /// <summary>
        /// Gets or sets the raw value.
        /// </summary>
        /// <value>The raw value.</value>
        public string RawValue { get; set; }

        /// <summary>
        /// Gets or sets photo path.
        /// </summary>
        /// <value>The photo path.</value>
        public string PhotoPath { get; set; }


        /// <summary>
        /// Gets or sets AddPhoto.
        /// </summary>
        public string AddPhoto { get; set; }

        /// <summary>
        /// Gets or sets AddText.
        /// </summary>
        public string AddText { get; set; }

        /// <summary>
        /// Gets or sets whether this audit item's media has synched to the API.
        /// </summary>
        /// <value>Whether this entry's media has synced.</value>
        public bool IsMediaSynced { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        [Ignore]
        public IChecklistValue Value { get; set; }

        /// <summary>
        /// These flags are copied from ChecklistItemDefinition when the instance is created.
        /// </summary>
        public bool TaskCreator { get; set; }
        public bool CorrectiveActionText { get; set; }
        public bool CorrectiveActionImage { get; set; }
        public bool CorrectiveActionTextRequired { get; set; }
        public bool CorrectiveActionImageRequired { get; set; }
        /// <summary>
        /// Passed to BooleanChecklistValue in InitValue to interpret RawValue.
        /// </summary>
        public bool IsBooleanReversed { get; set; }
        [Ignore]
        public IList<CorrectiveImage> Images { get; set; }
        /// <summary>
        /// Initializes RawValue into the correct value type.
        /// </summary>
        public void InitValue()
        {
            // Value is always replaced by this method, even for unknown types.
            IChecklistValue value = null;

            // Builds the value object from RawValue. Value is ignored by SQLite, so this must run
            // after loading from the database.
            switch (this.Type)
            {
                case ChecklistItemType.Boolean:
                    // The reversed flag is only used for Boolean items.
                    value = new BooleanChecklistValue(this.RawValue, this.IsBooleanReversed);
                    break;
                case ChecklistItemType.ProbeTemp:
                case ChecklistItemType.ManualTemp:
                    // Overwritten by both branches below, so this initial value never reaches the
                    // checklist value.
                    Temperature baseTemp = new Temperature(-0, Temperature.PreferredUnit);
                    // The literal "USERSELECTEDNA" marks a user-chosen N/A and is mapped to a
                    // fixed sentinel temperature instead of being parsed.
                    if (this.RawValue == "USERSELECTEDNA")
                    {
                        baseTemp = Temperature.Parse("867530.9", TemperatureUnit.Fahrenheit);
                    }
                    else
                    {
                        // Stored temperatures and limits are read as Fahrenheit and converted to
                        // the preferred unit for display and comparison.
                        baseTemp = Temperature.Parse(this.RawValue, TemperatureUnit.Fahrenheit);
                    }
                    // The null check allows Parse to return null for unreadable input; the value
                    // is then built with no reading.
                    if (baseTemp != null)
                    {
                        baseTemp = baseTemp.As(Temperature.PreferredUnit);
                    }

                    // Min and max limits are Fahrenheit too and are converted the same way, so all
                    // three share one unit.
                    var minTemp = this.MinimumAllowedValue.HasValue ? new Temperature(this.MinimumAllowedValue.Value, TemperatureUnit.Fahrenheit) : null;

                    if (minTemp != null)
                    {
                        minTemp = minTemp.As(Temperature.PreferredUnit);
                    }

                    var maxTemp = this.MaximumAllowedValue.HasValue ? new Temperature(this.MaximumAllowedValue.Value, TemperatureUnit.Fahrenheit) : null;

                    if (maxTemp != null)
                    {
                        maxTemp = maxTemp.As(Temperature.PreferredUnit);
                    }
                    // Temperature items also carry the extra photo and text attachments; other
                    // item types do not receive them.
                    value = new TemperatureChecklistValue(baseTemp, minTemp, maxTemp, this.AddPhoto, this.AddText);
                    break;
                case ChecklistItemType.Numeric:
                    // Numeric limits are passed through raw with no unit conversion.
                    value = new NumericChecklistValue(this.RawValue, this.MinimumAllowedValue, this.MaximumAllowedValue);
                    break;
                case ChecklistItemType.Text:
                    value = new TextChecklistValue(this.RawValue);
                    break;
                case ChecklistItemType.MultipleChoice:
                    value = new MultipleChoiceChecklistValue(this.RawValue);
                    break;
                case ChecklistItemType.Photo:
                    // Photo and signature values read their media from PhotoPath, and RawValue is
                    // passed with it.
                    value = new PhotoChecklistValue(this.PhotoPath, this.RawValue);
                    break;
                case ChecklistItemType.Signature:
                    value = new SignatureChecklistValue(this.PhotoPath, this.RawValue);
                    break;
                default:
                    // Any unlisted item type gets an empty value rather than null.
                    value = new EmptyChecklistValue();
                    break;
            }

            // Assigned only once, after the switch completes.
            this.Value = value;
        }
    }
}
