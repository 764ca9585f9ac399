/*
 * Builds a dialog that the user cannot dismiss by tapping outside it, with one full-width button
 * per color pair stacked vertically. Each button is painted in its color, with a text color that
 * ColorsHelper picks for contrast. Tapping a button sends the pair's key, or its value when the
 * key is null, through the picked callback, and the negative button sends null. The fragment never
 * dismisses itself: whoever owns the callback must do it. The constructor values are kept in
 * fields because Android calls OnCreateDialog later, when the fragment is shown.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.App;
using AlnoVio.Core.Helpers;
using System;
using System.Collections.Generic;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Color = Android.Graphics.Color;
using Orientation = Android.Widget.Orientation;

namespace AlnoVio.Cross.Droid.Controls
{
    public class ColorPickerDialogFragment : AppCompatDialogFragment
    {
        private readonly string _title;
        private readonly string _cancel;
        private readonly IEnumerable<KeyValuePair<string, string>> _colors;
        /// <summary>
        /// Receives the chosen key, or null on cancel; when it is null, taps do nothing.
        /// </summary>
        private readonly Action<string> _picked;
        private AlertDialog _dialog;

        public ColorPickerDialogFragment(string title, IEnumerable<KeyValuePair<string, string>> colors, Action<string> picked, string cancelText = null)
        {
            _title = title;
            _cancel = cancelText;
            _colors = colors;
            _picked = picked;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            Dialog dialog = null;

            dialog = CreateDialog();

            return dialog;
        }

        private Dialog CreateDialog()
        {
            var layout = new LinearLayout(Activity)
            {
                Orientation = Orientation.Vertical,
            };

            foreach (var color in _colors)
            {
                // A blank normalized hex gives a transparent background, so ParseColor never gets
                // an empty string here.
                var internalColorHex = ColorsHelper.GetColorHexByString(color.Value);
                var backgroundColorHex = !string.IsNullOrWhiteSpace(internalColorHex) ? Color.ParseColor(internalColorHex) : Color.Transparent;

                // The text color comes from the raw value, and a blank value falls back to black.
                var foregroundColorHex = !string.IsNullOrWhiteSpace(color.Value) ? Color.ParseColor(ColorsHelper.GetForegroundColorForHex(color.Value)) : Color.Black;

                var button = new Button(Activity)
                {
                    Text = color.Key,
                };
                button.SetAllCaps(false);
                button.SetBackgroundColor(backgroundColorHex);
                button.SetTextColor(foregroundColorHex);
                // Each lambda captures its own loop pair, so every button reports the color it
                // shows.
                button.Click += (_, __) => { _picked?.Invoke(color.Key ?? color.Value); };

                layout.AddView(button);
            }

            var builder = new AlertDialog.Builder(Activity)
                .SetTitle(_title ?? "Pick a color")
                .SetView(layout)
                .SetNegativeButton(_cancel ?? "Cancel", (_, __) => { _picked?.Invoke(null); });

            // Both the dialog and the fragment are made non-cancelable, so neither back nor an
            // outside touch closes it; only a color button or the negative button reports a
            // result.
            _dialog = builder.Create();
            _dialog.SetCancelable(false);
            Cancelable = false;
            _dialog.SetCanceledOnTouchOutside(false);
            return _dialog;
        }
    }
}
