/*
 * Holds fixed English alias text for assessment terms as singular and plural pairs, with the
 * language code set to "en". Each entry is const, so its value is copied into every assembly that
 * uses it, and a change only takes effect once those assemblies are rebuilt.
 */
namespace AlnoVio.Core.Models.Assessment
{
    public static class DefaultAliasDictionary
    {
        public const string FullLanguageCode = "en";
        public const string Assessment = "Assessment";
        public const string Assessments = "Assessments";
        public const string Assignment = "Assignment";
        public const string Assignments = "Assignments";
        public const string Category = "Category";
        public const string Categories = "Categories";
        /// <summary>
        /// The CM-prefixed names map to the plain words User and Users.
        /// </summary>
        public const string CMUser = "User";
        public const string CMUsers = "Users";
        public const string Question = "Question";
        public const string Questions = "Questions";
        /// <summary>
        /// The group and item constants for common issues hold the same text, so the display text
        /// alone cannot tell them apart.
        /// </summary>
        public const string CommonIssueGroup = "Common Issue";
        public const string CommonIssueGroups = "Common Issue Groups";
        public const string CommonIssue = "Common Issue";
        public const string CommonIssues = "Common Issues";
        /// <summary>
        /// Preventative action entries follow the same singular and plural pattern as the others.
        /// </summary>
        public const string PreventativeActionGroup = "Preventative Action Group";
        public const string PreventativeActionGroups = "Preventative Action Groups";
        public const string PreventativeAction = "Preventative Action";
        public const string PreventativeActions = "Preventative Actions";
        public const string Owner = "Owner";
        public const string Owners = "Owners";
        public const string Priority = "Priority";
        public const string Priorities = "Priorities";
        public const string Period = "Period";
        public const string Periods = "Periods";
        public const string Organization = "Organization";
        public const string Organizations = "Organizations";
        /// <summary>
        /// The summary aliases are two-word phrases, unlike most single-word entries.
        /// </summary>
        public const string AssessmentSummary = "Assessment Summary";
        public const string AssessmentSummaries = "Assessment Summaries";
    }
}
