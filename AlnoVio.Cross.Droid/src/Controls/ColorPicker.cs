/*
 * Shows a list of color buttons as a dialog on the current AppCompat activity and returns the
 * user's choice as a task. The overload that takes plain color strings turns each one into a
 * name/hex pair with ColorsHelper and passes the pairs on. The pair overload dismisses any picker
 * still attached, adds a new dialog fragment and returns the task of a fresh TaskCompletionSource.
 * The fragment calls ColorPicked with the chosen key, or with null on cancel; ColorPicked
 * dismisses the dialog and completes that task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using AlnoVio.Core;
using AlnoVio.Core.Helpers;
using AlnoVio.Logging;
using Plugin.CurrentActivity;

namespace AlnoVio.Cross.Droid.Controls
{
    public class ColorPicker : IColorPicker
    {
        private ColorPickerDialogFragment _fragment;
        private TaskCompletionSource<string> _tcs;
        public ColorPicker()
        {
            Logger.Info("Soft Initializing ColorPicker");
        }

        public Task<string> DisplayAsync(string title, IEnumerable<string> colors, string cancelText = "Cancel")
        {
            // Each pair is (display name, hex); the fragment uses the name as the button text.
            var colorsWithNames = colors.Select(color => new KeyValuePair<string, string>(ColorsHelper.GetColorNameForHex(color), ColorsHelper.GetColorHexByString(color)));

            return DisplayAsync(title, colorsWithNames, cancelText);
        }

        public Task<string> DisplayAsync(string title, IEnumerable<KeyValuePair<string, string>> colorsWithNames, string cancelText = "Cancel", bool IsChecklistSelection = false)
        {
            var activity = CrossCurrentActivity.Current.Activity as AppCompatActivity;

            // Keeps one picker on screen at a time by dismissing one still attached before
            // _fragment is replaced.
            if (_fragment != null && _fragment.IsAdded)
            {
                _fragment?.DismissAllowingStateLoss();
            }

            _fragment = new ColorPickerDialogFragment(title, colorsWithNames, ColorPicked, cancelText);

            var transaction = activity.SupportFragmentManager.BeginTransaction();
            transaction.Add(_fragment, "colorPicker");
            // CommitAllowingStateLoss still adds the dialog after the activity has saved its
            // state, but then the dialog is not restored with that state.
            transaction.CommitAllowingStateLoss();

            return WaitForPick();
        }

        private Task<string> WaitForPick()
        {
            // A new source is made for each display, and ColorPicked completes whichever source is
            // current.
            _tcs = new TaskCompletionSource<string>();
            return _tcs.Task;
        }

        private void ColorPicked(string color)
        {
            _fragment?.DismissAllowingStateLoss();

            // SetResult throws InvalidOperationException on a completed task, so a second pick is
            // ignored.
            if (!_tcs.Task.IsCompleted)
            {
                _tcs.SetResult(color);
            }
        }
    }
}
