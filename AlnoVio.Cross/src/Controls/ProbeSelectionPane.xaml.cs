/*
 * Displays the currently chosen probe as a colour swatch, plus a status text, a connecting spinner
 * and a tappable prompt for choosing another probe. A parent page drives it through five two-way
 * bindable properties. The XAML children are never bound directly: the OnPropertyChanged override
 * copies each changed property onto its matching child, chosen by property name. The constructor
 * hides the swatch, spinner and prompt and clears their texts, so the pane stays empty until a
 * binding supplies values. The swatch colour comes from SetAndReturnProbeColor, which also stores
 * its result in the public SelectedProbeColor field.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using Xamarin.Forms;

namespace AlnoVio.Cross.Controls
{
    public partial class ProbeSelectionPane : ContentView
    {
        /// <summary>
        /// Holds the colour last produced by SetAndReturnProbeColor, and starts as Transparent.
        /// Hiding the swatch, for a null probe or a probe with no colour assigned, does not reset
        /// it, so it can still hold an earlier probe's colour.
        /// </summary>
        public Color SelectedProbeColor;

        public ProbeSelectionPane()
        {
            InitializeComponent();
            selectedProbeColor.IsVisible = false;
            statusMessage.Text = null;
            spinner.IsVisible = false;
            selectProbeText.Text = null;
            selectProbeText.IsVisible = false;
            SelectedProbeColor = Color.Transparent;
        }

        #region Bindable Properties

        public static readonly BindableProperty SelectedProbeProperty =
            BindableProperty.Create(nameof(SelectedProbe), typeof(IDevice), typeof(ProbeSelectionPane), null, BindingMode.TwoWay);

        public IDevice SelectedProbe
        {
            get { return (IDevice)GetValue(SelectedProbeProperty); }
            set{ SetValue(SelectedProbeProperty, value); }
        }

        public static readonly BindableProperty StatusMessageProperty =
            BindableProperty.Create(nameof(StatusMessage), typeof(string), typeof(ProbeSelectionPane), null, BindingMode.TwoWay);

        public string StatusMessage
        {
            get { return (string)GetValue(StatusMessageProperty); }
            set{ SetValue(StatusMessageProperty, value); }
        }

        public static readonly BindableProperty IsProbeConnectingProperty =
            BindableProperty.Create(nameof(IsProbeConnecting), typeof(bool), typeof(ProbeSelectionPane), null, BindingMode.TwoWay);

        public bool IsProbeConnecting
        {
            get { return (bool)GetValue(IsProbeConnectingProperty); }
            set{ SetValue(IsProbeConnectingProperty, value); }
        }

        public static readonly BindableProperty ShowSelectAProbeButtonProperty =
            BindableProperty.Create(nameof(ShowSelectAProbeButton), typeof(bool), typeof(ProbeSelectionPane), null, BindingMode.TwoWay);

        public bool ShowSelectAProbeButton
        {
            get { return (bool)GetValue(ShowSelectAProbeButtonProperty); }
            set{ SetValue(ShowSelectAProbeButtonProperty, value); }
        }

        public static readonly BindableProperty SelectProbeCommandProperty =
            BindableProperty.Create(nameof(SelectProbeCommand), typeof(ICommand), typeof(ProbeSelectionPane), null, BindingMode.TwoWay);

        public ICommand SelectProbeCommand
        {
            get { return (ICommand) GetValue(SelectProbeCommandProperty); }
            set{ SetValue(SelectProbeCommandProperty, value); }
        }

        #endregion

        #region Helpers

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Property names are matched as literal strings here and below, so renaming a bindable
            // property without changing its string here stops its child element from being
            // updated. For a null probe only the swatch's visibility changes, and its background
            // keeps the last colour.
            if (propertyName == "SelectedProbe")
            {
                if (SelectedProbe != null)
                {
                    selectedProbeColor.IsVisible = SelectedProbe.HasColorAssigned;
                    // When the probe has no colour assigned, the background is set to Transparent
                    // directly, without calling SetAndReturnProbeColor, so SelectedProbeColor is
                    // left unchanged.
                    selectedProbeColor.BackgroundColor = SelectedProbe.HasColorAssigned ? SetAndReturnProbeColor(SelectedProbe.Color) : Color.Transparent;
                }
                else{
                    selectedProbeColor.IsVisible = false;
                }
            }

            if (propertyName == "StatusMessage")
            {
                statusMessage.Text = StatusMessage;
            }

            if (propertyName == "IsProbeConnecting")
            {
                spinner.IsVisible = IsProbeConnecting;
            }

            if (propertyName == "ShowSelectAProbeButton")
            {
                selectProbeText.IsVisible = ShowSelectAProbeButton;
                // The prompt gets its resource text only while it is visible and is cleared when
                // it is hidden.
                selectProbeText.Text = selectProbeText.IsVisible ? AppResources.SelectAnotherProbe : null;
            }

            if (propertyName == "SelectProbeCommand")
            {
                // Replaces the tap recognizer's command, so tapping the prompt runs whatever
                // command the parent currently binds.
                this.selectProbeTap.Command = SelectProbeCommand;
            }
        }

        /// <summary>
        /// A null or blank string gives Transparent. A string containing '#', such as "#FF0000",
        /// goes straight to Color.FromHex. Any other string is first turned into a hex string by
        /// ColorsHelper.GetColorHexByString. Each path stores its result in SelectedProbeColor
        /// before returning it.
        /// </summary>
        protected Color SetAndReturnProbeColor(string color){
            
            if(color == null || string.IsNullOrWhiteSpace(color))
            {
                SelectedProbeColor = Color.Transparent;
                return SelectedProbeColor;
            }

            if (color.Contains("#"))
            {
                SelectedProbeColor = Color.FromHex(color);
            }
            else
            {
                SelectedProbeColor = Color.FromHex(ColorsHelper.GetColorHexByString(color));
            }
            return SelectedProbeColor;
        }

        /// <summary>
        /// Returns Transparent for blank input and also when Color.FromHex throws, so a malformed
        /// hex string never raises an exception to the caller.
        /// </summary>
        static Color ColorHexStringToXamarinFormsColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return Color.Transparent;

            try
            {
                return Color.FromHex(hex);
            }
            catch
            {
                return Color.Transparent;
            }
        }

        #endregion
    }
}
