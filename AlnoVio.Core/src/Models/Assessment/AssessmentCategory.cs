/*
 * Stores one category of an assessment, with its display texts, nullable option switches and a
 * retry count. It can copy its settings into a fresh, unsaved instance. Questions is marked
 * [Ignore], so it lives only in memory and is never written to the table.
 */
using System.Collections.Generic;
using AlnoVio.Core.Data;
using SQLite;
using System;
namespace AlnoVio.Core.Models.Assessment
{
    public class AssessmentCategory : EntityBase
    {
        public int AssessmentId { get; set; }

        [Indexed]
        public string AssessmentStringId { get; set; }
        
        [Indexed]
        public string CategoryId { get; set; }

        public string Abbreviation { get; set; }

        public string OwnerText { get; set; }

        public string PriorityText { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// These bool? options keep null as a third state, and the copy below passes that state
        /// through unchanged.
        /// </summary>
        public bool? ConfirmWhenIncomplete { get; set; }

        public bool? AllowMultiCorrectiveActionSelections { get; set; }

        public bool? AllowReuseCorrectiveActionSelections { get; set; }

        public bool? AllowBooleanNotApplicableOption { get; set; }

        public bool? AllowAddPhotoOption { get; set; }

        public bool? AllowAddTextOption { get; set; }

        public int AllowedRetries { get; set; }

        public bool? AddOtherCorrective { get; set; }

        [Ignore]
        public IList<ChecklistItemDefinition> Questions { get; set; }

        /// <summary>
        /// Copies the display texts, every option switch and AllowedRetries. AssessmentId,
        /// AssessmentStringId and CategoryId are not copied, so the new instance starts unlinked
        /// from any assessment.
        /// </summary>
        public AssessmentCategory CreateAssessmentCategoryInstance (DateTime startDate)
        {
            // A null Questions becomes a new empty list, so the copy never carries null. A
            // non-null list is shared by reference rather than copied, so adding to it shows up in
            // both instances.
            var questions = Questions == null ? new List<ChecklistItemDefinition>() : Questions;

            return new AssessmentCategory()
            {
                Abbreviation = Abbreviation,
                OwnerText = OwnerText,
                PriorityText = PriorityText,
                Text = Text,
                Questions = questions,
                ConfirmWhenIncomplete = ConfirmWhenIncomplete,
                AllowMultiCorrectiveActionSelections = AllowMultiCorrectiveActionSelections,
                AllowReuseCorrectiveActionSelections = AllowReuseCorrectiveActionSelections,
                AllowBooleanNotApplicableOption = AllowBooleanNotApplicableOption,
                AllowAddPhotoOption = AllowAddPhotoOption,
                AllowAddTextOption = AllowAddTextOption,
                AllowedRetries = AllowedRetries,
                AddOtherCorrective = AddOtherCorrective
            };
        }
    }
}
