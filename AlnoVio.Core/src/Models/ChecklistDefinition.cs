using System;
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Core.Data;
using AlnoVio.Logging;
using Newtonsoft.Json;
using SQLite;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Defines a checklist audit.
    /// </summary>
    public class ChecklistDefinition : EntityBase
    {
        /// <summary>
        /// Copied as is onto every checklist instance this definition creates.
        /// </summary>
        public string Name { get; set; }
        #region Filters


        /// <summary>
        /// Copied unchanged onto each created checklist together with FilterCategory and
        /// CategoryPosition.
        /// </summary>
        public string FilterCategoryId { get; set; }

        public string FilterCategory { get; set; }

        public int CategoryPosition { get; set; }

        /// <summary>
        /// Defines the localized names.
        /// </summary>
        /// <value>The local category names.</value>
        [Ignore]
        public IList<LocalChecklistCategoryName> LocalCategoryNames { get; set; }

        #endregion

        /// <summary>
        /// Gets or sets the external identifier.
        /// </summary>
        /// <value>The external identifier.</value>
        [Indexed]
        public int ChecklistExternalId { get; set; }

        #region Localization

        /// <summary>
        /// Defines the localized names.
        /// </summary>
        /// <value>The localized names.</value>
        [Ignore]
        public IList<LocalChecklistName> LocalizedNames { get; set; }

        #endregion

        /// <summary>
        /// Gets or sets the intervals.
        /// </summary>
        /// <value>The intervals.</value>
        [Ignore]
        public IList<ChecklistIntervalDefinition> Intervals { get; set; }

        /// <summary>
        /// Gets or sets the location identifier.
        /// </summary>
        /// <value>The location identifier.</value>
        public int Location { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this definition produces reusable checklists.
        /// </summary>
        /// <value><c>true</c> if this instance is reusable; otherwise, <c>false</c>.</value>
        public bool Reusable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to hide this checklist in the app's "Create New Checklist" list.
        /// Note: Setting this value to TRUE does not prevent an interval from showing a checklist that should not exist.
        /// </summary>
        /// <value><c>true</c> if [exclude from spec]; otherwise, <c>false</c>.</value>
        public bool? HideInSpec { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to display a confirmation message when completing an audit with NA or incomplete items.
        /// </summary>
        /// <value><c>true</c> if [confirmWhenIncomplete]; otherwise, <c>false</c>.</value>
        public bool? ConfirmWhenIncomplete { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether passing/failing items should be scrolled to on completion.
        /// </summary>
        /// <value><c>true</c> if [noAutoProgress]; otherwise, <c>false</c>.</value>
        public bool? NoAutoProgress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user is permitted to override the "Probe" logic setting for this checklist.
        /// </summary>
        /// <value><c>true</c> if [allowProbeLogicOverride]; otherwise, <c>false</c>.</value>
        public bool? AllowProbeLogicOverride { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show ticks.
        /// </summary>
        /// <value><c>true</c> if [showTicks]; otherwise, <c>false</c>.</value>
        public bool? ShowTicks { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to allow the user to add more than one Corrective Action Selection.
        /// </summary>
        /// <value><c>true</c> if [allowMultiCorrectiveActionSelections]; otherwise, <c>false</c>.</value>
        public bool? AllowMultiCorrectiveActionSelections { get; set; }

        /// <summary>
        /// Passed through to each created checklist as is; nothing in this class reads it.
        /// </summary>
        public bool? AllowReuseCorrectiveActionSelections { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to allow the user to add "Not Applicable" as a boolean option.
        /// </summary>
        /// <value><c>true</c> if [allowBooleanNotApplicableOption]; otherwise, <c>false</c>.</value>
        public bool? AllowBooleanNotApplicableOption { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [allow add photo option].
        /// </summary>
        /// <value><c>true</c> if [allow add photo option]; otherwise, <c>false</c>.</value>
        public bool? AllowAddPhotoOption { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [allow add text option].
        /// </summary>
        /// <value><c>true</c> if [allow add text option]; otherwise, <c>false</c>.</value>
        public bool? AllowAddTextOption { get; set; }

        /// <summary>
        /// Gets or sets the allowed retries for this definition.
        /// </summary>
        /// <value>The allowed retries.</value>
        public int AllowedRetries { get; set; }

        /// <summary>
        /// Gets or sets whether or not to hide this checklist definition's checklists from the list before start date.
        /// </summary>
        /// <value>The hide inactive.</value>
        public bool? HideInactive { get; set; }

        /// <summary>
        /// Gets or sets whether or not to hide this checklist's definition after completion.
        /// </summary>
        /// <value><c>true</c> if [hide on completion]; otherwise, <c>false</c>.</value>
        public bool? HideOnCompletion { get; set; }


        /// <summary>
        /// Gets or sets whether or not a user can add a custom Corrective Action Description as well as those provided in the definition.
        /// </summary>
        /// <value><c>true</c> if [allow custom CA description]; otherwise, <c>false</c>.</value>
        public bool? AddOtherCorrective { get; set; }

        /// <summary>
        /// Gets or sets whether or not a user adds the previous Corrective Action Description in addition to those provided in the definition.
        /// </summary>
        /// <value><c>true</c> if [multicorrectivetextchecklist]; otherwise, <c>false</c>.</value>
        public bool? MultipleCorrectiveText { get; set; }

        /// <summary>
        /// Gets or sets whether or not a user can view the previous Corrective Action Description in addition to those provided in the definition.
        /// </summary>
        /// <value><c>true</c> if [showpreviousca]; otherwise, <c>false</c>.</value>
        public bool? ShowPreviousCA { get; set; }


        /// <summary>
        /// Stored with the definition but not copied onto created checklists;
        /// CreateChecklistInstances leaves it out.
        /// </summary>
        public bool? AllowSkip { get; set; }


        /// <summary>
        /// Gets or sets the probe color.
        /// </summary>
        /// <value>The ProbeColor</value>
        public string ProbeColor { get; set; }


        #region Internal Use

        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>The items.</value>
        [Ignore]
        public IList<ChecklistItemDefinition> Items { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the checklist instances.
        /// </summary>
        /// <returns>The checklist instances.</returns>
        /// <param name="startDate">Start date.</param>
        public IList<Checklist> CreateChecklistInstances(DateTime startDate)
        {
            // can't do it without intervals
            if (this.Intervals == null)
            {
                // Returns an empty list when there are no intervals, even if Items is set.
                return new List<Checklist>();
            }

            // A null item list still yields checklists, each with an empty item list.
            var items = this.Items ?? new List<ChecklistItemDefinition>();

            // filter duplicate intervals...
            var intCount = this.Intervals.Count();
            // Counts intervals after grouping by ExternalId, so dintCount is below intCount only
            // when ExternalIds repeat. For example, ids A, B, A give intCount 3 and dintCount 2.
            // Intervals with a null ExternalId all fall into one group.
            var dintCount = this.Intervals.GroupBy(i => i.ExternalId).Select(grp=>grp.LastOrDefault()).Count();
            // An empty interval list skips the check and falls through to an empty result.
            if (intCount > 0 && intCount != dintCount)
            {
                // Logging happens only when duplicates exist, so the common case stays quiet.
                Logger.Info($"Checklist Instances: {intCount} with {dintCount} distinct intervalIDs. ");
                // This check is always true here, because grouping can never produce more groups
                // than there are elements.
                if (dintCount < intCount)
                {
                    // Within each group the last interval wins, in list order. The group order
                    // follows the first time each ExternalId appears. For A1, B, A2 the result is
                    // A2, B. This replaces this.Intervals on the definition itself, so later calls
                    // see the reduced list.
                    Logger.Info("Duplicate Interval definitions found - Filtering...");
                    // last interval should overwrite...
                    Intervals = Intervals?.GroupBy(i => i.ExternalId).Select(grp => grp.LastOrDefault()).ToList();
                    // The count logged here is the number of checklists that will be created.
                    Logger.Info($"Interval Count: {Intervals?.Count()}");
                }
            }


            // clone our checklist interval definitions
            return this.Intervals?.Select(
                interval => // clone each checklist item for this instance
                    new Checklist
                    {
                        DefinitionId = this.Id,
                        Name = this.Name,

                        CategoryPosition = this.CategoryPosition,

                        FilterCategoryId = this.FilterCategoryId,
                        FilterCategory = this.FilterCategory,
                        StartDate = startDate.Date,
                        Interval = interval.CreateChecklistInterval(),
                        Items = items.Select(item => item.CreateChecklistItemInstance()).ToList(),

                        Location = this.Location,

                        IsReusable = this.Reusable,

                        HideInSpec = this.HideInSpec,

                        ConfirmWhenIncomplete = this.ConfirmWhenIncomplete,

                        NoAutoProgress = this.NoAutoProgress,

                        AllowProbeLogicOverride = this.AllowProbeLogicOverride,

                        ShowTicks = this.ShowTicks,

                        AllowMultiCorrectiveActionSelections = this.AllowMultiCorrectiveActionSelections,

                        AllowReuseCorrectiveActionSelections = this.AllowReuseCorrectiveActionSelections,

                        AllowBooleanNotApplicableOption = this.AllowBooleanNotApplicableOption,

                        AllowAddPhotoOption = this.AllowAddPhotoOption,

                        AllowAddTextOption = this.AllowAddTextOption,

                        AllowedRetries = this.AllowedRetries,

                        AllowSkip = this.AllowSkip,

                        HideInactive = this.HideInactive,

                        HideOnCompletion = this.HideOnCompletion,
                        /* Corrective Action Configuration */
                        AddOtherCorrective = this.AddOtherCorrective,

						ProbeColor = this.ProbeColor
					}).ToList() ?? new List<Checklist>();
        }

        #endregion
    }
}
