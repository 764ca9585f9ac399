/*
 * Shows the app's dialogs. Page-based ones are started on the main thread against whatever page is
 * on top, and their outcome is handed back through a TaskCompletionSource so callers on any thread
 * can await it. Prompts and the loading indicator go straight to UserDialogs.Instance, and colour
 * selection is passed through to the injected IColorPicker.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AlnoVio.Core.Models;
using Xamarin.Forms;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Alerts, confirmations and action sheets are shown by the current Xamarin.Forms page;
    /// prompts and the loading indicator by Acr.UserDialogs; colours are chosen through the
    /// platform's colour picker.
    /// </summary>
    public class DialogService : IDialogService
    {
        readonly IColorPicker _colorPicker;

        public DialogService(IColorPicker colorPicker)
        {
            _colorPicker = colorPicker;
        }

        /// <summary>
        /// The page on top: the last modal page, else the current page of the navigation the main
        /// page shows.
        /// </summary>
        static Page CurrentPage
        {
            get
            {
                // Modal pages are checked first because they cover the main page; a master-detail
                // page is then unwrapped to its detail and a navigation page to its current page,
                // e.g. a MasterDetailPage whose Detail is a NavigationPage yields that
                // navigation's top page.
                var page = Application.Current.MainPage;
                // With the null-conditional chain the comparison is false when MainPage, its
                // navigation or its modal stack is null.
                if (page?.Navigation?.ModalStack?.Count > 0)
                {
                    page = page.Navigation.ModalStack[page.Navigation.ModalStack.Count - 1];
                }
                if (page is MasterDetailPage masterDetail)
                {
                    page = masterDetail.Detail;
                }
                if (page is NavigationPage navigation)
                {
                    page = navigation.CurrentPage;
                }
                return page;
            }
        }

        public Task DisplayAlertAsync(string message, string title = null, string okButton = "OK")
        {
            return RunOnMainThread(() => CurrentPage.DisplayAlert(title, message, okButton));
        }

        public Task<bool> DisplayConfirmAsync(string message, string title = null, string okButton = "OK", string cancelButton = "Cancel")
        {
            // Resolves true when the OK button is pressed and false for Cancel.
            return RunOnMainThread(() => CurrentPage.DisplayAlert(title, message, okButton, cancelButton));
        }

        public Task<string> DisplayActionSheetAsync(string title, string cancelButton = "Cancel", string destructiveButton = null, params string[] buttons)
        {
            return RunOnMainThread(() => CurrentPage.DisplayActionSheet(title, cancelButton, destructiveButton, buttons));
        }

        /// <summary>
        /// Returns the text entered, or null when the prompt was cancelled.
        /// </summary>
        public async Task<string> DisplayPromptAsync(string message, string title = null, string okButton = "OK", string cancelButton = "Cancel", string placeholder = "", bool canCancel = true)
        {
            var result = await UserDialogs.Instance.PromptAsync(message, title, okButton, canCancel ? cancelButton : null, placeholder);
            return result.Ok ? result.Text : null;
        }

        public void ShowLoading(string message = "Loading")
        {
            UserDialogs.Instance.ShowLoading(message);
        }

        public void HideLoading()
        {
            UserDialogs.Instance.HideLoading();
        }

        public Task<string> DisplayColorPickerAsync(string title, IEnumerable<string> colors, string cancelButton = "Cancel")
        {
            return _colorPicker.DisplayAsync(title, colors, cancelButton);
        }

        public Task<string> DisplayColorPickerAsync(string title, IEnumerable<KeyValuePair<string, string>> colorsWithNames, string cancelButton = "Cancel", bool isChecklistSelection = false)
        {
            return _colorPicker.DisplayAsync(title, colorsWithNames, cancelButton, isChecklistSelection);
        }

        static Task<T> RunOnMainThread<T>(System.Func<Task<T>> show)
        {
            // The completion source lets the dialog be awaited on the main thread while the caller
            // gets a task it can await anywhere; exceptions from show or the dialog are moved onto
            // that task instead of being lost in the posted async lambda.
            var done = new TaskCompletionSource<T>();
            AlnoVio.Cross.App.RunOnMainThread(async () =>
            {
                try
                {
                    done.SetResult(await show());
                }
                catch (System.Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        static Task RunOnMainThread(System.Func<Task> show)
        {
            // Wraps the untyped dialog in the generic path with a placeholder true result, so both
            // share the same thread hand-off and error forwarding.
            return RunOnMainThread(async () =>
            {
                await show();
                return true;
            });
        }
    }
}
