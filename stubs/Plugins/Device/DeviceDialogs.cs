// Device stand-in for the dialogs the app opens through Acr.UserDialogs: each open dialog is recorded and
// waits for the person at the device program to answer it (Answer); the loading indicator is recorded too.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlnoVio.Stubs
{
    public sealed class DeviceDialog
    {
        internal DeviceDialog(string kind, string title, string message, string okText, string cancelText, string placeholder = null)
        {
            Kind = kind;
            Title = title;
            Message = message;
            OkText = okText;
            CancelText = cancelText;
            Placeholder = placeholder;
        }

        /// <summary>"confirm", "prompt" or "permission" (Android's system prompt: OkText allows).</summary>
        public string Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public string OkText { get; }
        public string CancelText { get; }
        public string Placeholder { get; }

        internal TaskCompletionSource<(string Button, string Text)> Answer { get; } =
            new TaskCompletionSource<(string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public static class DeviceDialogs
    {
        private static readonly object Lock = new object();
        private static readonly List<DeviceDialog> Dialogs = new List<DeviceDialog>();
        private static string _loading;

        /// <summary>The open dialogs, oldest first; the last one is on top.</summary>
        public static IReadOnlyList<DeviceDialog> Open
        {
            get { lock (Lock) return Dialogs.ToArray(); }
        }

        /// <summary>The text of the loading indicator on show, or null.</summary>
        public static string Loading => _loading;

        /// <summary>Raised when a dialog or the loading indicator opens or closes.</summary>
        public static event Action Changed;

        /// <summary>
        /// Answers the top dialog with the label of the button pressed (and, for a prompt, the text typed);
        /// false when no dialog is open.
        /// </summary>
        public static bool Answer(string button, string text = null)
        {
            DeviceDialog top;
            lock (Lock)
            {
                if (Dialogs.Count == 0)
                {
                    return false;
                }
                top = Dialogs[Dialogs.Count - 1];
                Dialogs.RemoveAt(Dialogs.Count - 1);
            }
            Changed?.Invoke();
            return top.Answer.TrySetResult((button, text));
        }

        internal static Task<(string Button, string Text)> ShowAsync(DeviceDialog dialog)
        {
            lock (Lock) Dialogs.Add(dialog);
            Changed?.Invoke();
            return dialog.Answer.Task;
        }

        internal static void Dismiss(DeviceDialog dialog)
        {
            lock (Lock) Dialogs.Remove(dialog);
            Changed?.Invoke();
            dialog.Answer.TrySetCanceled();
        }

        internal static void SetLoading(string text)
        {
            _loading = text;
            Changed?.Invoke();
        }
    }
}
