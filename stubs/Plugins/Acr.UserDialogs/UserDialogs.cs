// Stand-in for the Acr.UserDialogs package: its confirm and prompt dialogs and its loading indicator are shown
// to the person at the device program (AlnoVio.Stubs.DeviceDialogs); a dialog returns the answer given there.
using System;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Stubs;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);
        Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", CancellationToken? cancelToken = null);
        void ShowLoading(string title = null);
        void HideLoading();
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new DeviceUserDialogs();

        /// <summary>
        /// The package needs the top activity to show its Android dialogs; here they are shown by the device
        /// program, so there is nothing to keep.
        /// </summary>
        public static void Init(Func<object> topActivityFactory)
        {
        }
    }

    internal sealed class DeviceUserDialogs : IUserDialogs
    {
        public async Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            var dialog = new DeviceDialog("confirm", title, message, okText ?? "OK", cancelText ?? "Cancel");
            return (await Show(dialog, cancelToken).ConfigureAwait(false)).Button == dialog.OkText;
        }

        public async Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", CancellationToken? cancelToken = null)
        {
            // A null cancelText offers no cancel button.
            var dialog = new DeviceDialog("prompt", title, message, okText ?? "OK", cancelText, placeholder);
            var answer = await Show(dialog, cancelToken).ConfigureAwait(false);
            return new PromptResult(answer.Button == dialog.OkText, answer.Text ?? string.Empty);
        }

        public void ShowLoading(string title = null) => DeviceDialogs.SetLoading(title ?? "Loading");

        public void HideLoading() => DeviceDialogs.SetLoading(null);

        private static async Task<(string Button, string Text)> Show(DeviceDialog dialog, CancellationToken? cancelToken)
        {
            var answer = DeviceDialogs.ShowAsync(dialog);
            using ((cancelToken ?? CancellationToken.None).Register(() => DeviceDialogs.Dismiss(dialog)))
            {
                return await answer.ConfigureAwait(false);
            }
        }
    }
}
