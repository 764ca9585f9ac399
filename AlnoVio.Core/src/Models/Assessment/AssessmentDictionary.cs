/*
 * Holds the words the app shows for each assessment concept, in singular and plural, as one row
 * tagged with a language code. BuildRemoteDictionary turns server-sent aliases into such a row and
 * falls back, term by term, to built-in English words. BuildDefaultAssessmentDictionary gives the
 * row made entirely of defaults. Both builders set FullLanguageCode to "en" whatever the aliases
 * contain.
 */
using AlnoVio.Core.Data;
using AlnoVio.Core.Services.RensaZaApi.ResponseModels;

namespace AlnoVio.Core.Models.Assessment
{
    public class AssessmentDictionary : EntityBase
    {
        public string FullLanguageCode { get; set; }

        public string Assessment { get; set; }

        public string Assessments { get; set; }

        public string Assignment { get; set; }

        public string Assignments { get; set; }

        public string Category { get; set; }

        public string Categories { get; set; }

        /// <summary>
        /// Filled from aliases.User, with "User" and "Users" as the defaults.
        /// </summary>
        public string CMUser { get; set; }

        public string CMUsers { get; set; }

        public string Question { get; set; }

        public string Questions { get; set; }

        public string CommonIssueGroup { get; set; }

        public string CommonIssueGroups { get; set; }

        public string CommonIssue { get; set; }

        public string CommonIssues { get; set; }

        public string PreventativeActionGroup { get; set; }

        public string PreventativeActionGroups { get; set; }

        public string PreventativeAction { get; set; }

        public string PreventativeActions { get; set; }

        public string Owner { get; set; }

        public string Owners { get; set; }

        public string Priority { get; set; }

        public string Priorities { get; set; }

        public string Period { get; set; }

        public string Periods { get; set; }

        public string Organization { get; set; }

        public string Organizations { get; set; }

        public string AssessmentSummary { get; set; }

        public string AssessmentSummaries { get; set; }

        /// <summary>
        /// Resolves each term on its own: a missing alias group or a null Name or Plural falls back
        /// to the default for that term only. For example, aliases whose Category.Name is "Area"
        /// and Category.Plural is null give Category "Area" and Categories "Categories".
        /// </summary>
        public static AssessmentDictionary BuildRemoteDictionary(AssessmentAlias aliases)
        {
            AssessmentDictionary dictionary = null;

            // A null aliases object gives exactly the same words as the default dictionary.
            if(aliases == null)
            {
                dictionary = BuildDefaultAssessmentDictionary();
            }
            else
            {
                // The ?. guards each alias group that the response left out. The ?? replaces only
                // null, so an empty string from the server is kept as an empty label, not swapped
                // for the default.
                dictionary = new AssessmentDictionary()
                {
                    FullLanguageCode = "en",
                    Assessment = aliases.Assessment?.Name ?? "Assessment",
                    Assessments = aliases.Assessment?.Plural ?? "Assessments",
                    Assignment = aliases.Assignment?.Name ?? "Assignment",
                    Assignments = aliases.Assignment?.Plural ?? "Assignments",
                    Category = aliases.Category?.Name ?? "Category",
                    Categories = aliases.Category?.Plural ?? "Categories",
                    CMUser = aliases.User?.Name ?? "User",
                    CMUsers = aliases.User?.Plural ?? "Users",
                    Question = aliases.Question?.Name ?? "Question",
                    Questions = aliases.Question?.Plural ?? "Questions",
                    CommonIssueGroup = aliases.CommonIssueGroup?.Name ?? "Common Issue",
                    CommonIssueGroups = aliases.CommonIssueGroup?.Plural ?? "Common Issue Groups",
                    CommonIssue = aliases.CommonIssue?.Name ?? "Common Issue",
                    CommonIssues = aliases.CommonIssue?.Plural ?? "Common Issues",
                    PreventativeActionGroup = aliases.PreventativeActionGroup?.Name ?? "Preventative Action Group",
                    PreventativeActionGroups = aliases.PreventativeActionGroup?.Plural ?? "Preventative Action Groups",
                    PreventativeAction = aliases.PreventativeAction?.Name ?? "Preventative Action",
                    PreventativeActions = aliases.PreventativeAction?.Plural ?? "Preventative Actions",
                    Owner = aliases.Owner?.Name ?? "Owner",
                    Owners = aliases.Owner?.Plural ?? "Owners",
                    Priority = aliases.Priority?.Name ?? "Priority",
                    Priorities = aliases.Priority?.Plural ?? "Priorities",
                    Period = aliases.Period?.Name ?? "Period",
                    Periods = aliases.Period?.Plural ?? "Periods",
                    Organization = aliases.Organization?.Name ?? "Organization",
                    Organizations = aliases.Organization?.Plural ?? "Organizations",
                    AssessmentSummary = aliases.AssessmentSummary?.Name ?? "Assessment Summary",
                    AssessmentSummaries = aliases.AssessmentSummary?.Plural ?? "Assessment Summaries",

                };
            }

            return dictionary;
        }

        /// <summary>
        /// Returns a new instance on each call, so a caller can change it without affecting any
        /// other caller. Its texts match the fallbacks in BuildRemoteDictionary term by term.
        /// Change both places together, so that a null aliases object and one with empty groups
        /// keep giving the same words.
        /// </summary>
        public static AssessmentDictionary BuildDefaultAssessmentDictionary()
        {
            return new AssessmentDictionary()
            {
                FullLanguageCode = "en",
                Assessment = "Assessment",
                Assessments = "Assessments",
                Assignment = "Assignment",
                Assignments ="Assignments",
                Category = "Category",
                Categories = "Categories",
                CMUser = "User",
                CMUsers = "Users",
                Question = "Question",
                Questions = "Questions",
                CommonIssueGroup = "Common Issue",
                CommonIssueGroups = "Common Issue Groups",
                CommonIssue = "Common Issue",
                CommonIssues = "Common Issues",
                PreventativeActionGroup = "Preventative Action Group",
                PreventativeActionGroups = "Preventative Action Groups",
                PreventativeAction = "Preventative Action",
                PreventativeActions = "Preventative Actions",
                Owner = "Owner",
                Owners = "Owners",
                Priority = "Priority",
                Priorities = "Priorities",
                Period = "Period",
                Periods = "Periods",
                Organization = "Organization",
                Organizations = "Organizations",
                AssessmentSummary = "Assessment Summary",
                AssessmentSummaries = "Assessment Summaries",
            };
        }
    }
}
