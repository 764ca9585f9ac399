using AlnoVio.Core.Models;

namespace AlnoVio.Cross.ViewModels
{
    /// <summary>
    /// One choice on the corrective action page: a defined corrective action, or one of the
    /// page's own choices (free text, no action), which carry no action.
    /// </summary>
    public class CorrectiveActionOption
    {
        public string Icon { get; }

        public string Description { get; }

        public ChecklistItemCorrectiveAction CorrectiveAction { get; }

        public CorrectiveActionOption(ChecklistItemCorrectiveAction correctiveAction)
            : this(null, correctiveAction?.Description, correctiveAction)
        {
        }

        public CorrectiveActionOption(string icon, string description, ChecklistItemCorrectiveAction correctiveAction)
        {
            Icon = icon;
            Description = description;
            CorrectiveAction = correctiveAction;
        }
    }
}
