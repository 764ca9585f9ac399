using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Shows modal UI; the awaited methods finish when the user closes the dialog.
    /// </summary>
    public interface IDialogService
    {
        Task DisplayAlertAsync(string message, string title = null, string okButton = "OK");

        Task<bool> DisplayConfirmAsync(string message, string title = null, string okButton = "OK",
            string cancelButton = "Cancel");

        /// <summary>
        /// Returns the label of the button that was chosen.
        /// </summary>
        Task<string> DisplayActionSheetAsync(string title, string cancelButton = "Cancel",
            string destructiveButton = null, params string[] buttons);

        /// <summary>
        /// With canCancel false no cancel option should be offered.
        /// </summary>
        Task<string> DisplayPromptAsync(string message, string title = null, string okButton = "OK",
            string cancelButton = "Cancel",
            string placeholder = "", bool canCancel = true);

        /// <summary>
        /// Call HideLoading to remove it; the two calls are meant to be paired.
        /// </summary>
        void ShowLoading(string message = "Loading");

        void HideLoading();

        /// <summary>
        ///     Displays a color picker dialog from the user colors
        /// </summary>
        /// <returns>Task which will yield the selected color string</returns>
        Task<string> DisplayColorPickerAsync(
            string title,
            IEnumerable<string> colors,
            string cancelButton = "Cancel");

        /// <summary>
        ///     Displays a picker list dialog from the provided names
        /// </summary>
        /// <returns>Task which will yield the selected color string</returns>
        Task<string> DisplayColorPickerAsync(
            string title,
            IEnumerable<KeyValuePair<string, string>> colorsWithNames,
            string cancelButton = "Cancel",
            bool isChecklistSelection = false);
    }
}
