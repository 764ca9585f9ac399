/*
 * Multiple-choice answer view. Selecting a list item writes that option's Name into DataValue and
 * saves, and N/A writes the literal string USERSELECTEDNA and saves. OptionTemplate builds each
 * list row in code as a Frame around a Grid that holds one label bound to the option's Name.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Core.Models;

namespace AlnoVio.Cross.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataEntryMultipleChoice : BaseDataEntry<ViewModels.DataEntryMultipleChoiceViewModel>
    {
        /// <summary>
        /// Item template for a multiple choice option.
        /// </summary>
        internal static DataTemplate OptionTemplate => new DataTemplate(CreateOptionCell);

        public DataEntryMultipleChoice()
        {
            InitializeComponent();
        }

        void Na_Clicked(object sender, EventArgs e)
        {
            Logging.Logger.Info($"N/A clicked");
            ViewModel.DataValue.Value = "USERSELECTEDNA";
            ViewModel.SaveCommand.Execute(null);
        }

        void Options_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var option = e.SelectedItem as MultipleChoiceOption;
            // If the selection is not a MultipleChoiceOption, including a cleared selection where
            // SelectedItem is null, DataValue is left unchanged, yet SaveCommand below still runs
            // with the earlier value.
            if (option != null)
            {
                ViewModel.DataValue.Value = option.Name;
            }
            Logging.Logger.Info($"Option selected (Input={option?.Name})");
            ViewModel.SaveCommand.Execute(null);
        }

        static ViewCell CreateOptionCell()
        {
            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            label.SetBinding(Label.TextProperty, "Name");
            // The style comes from the dynamic resource key secondaryTitle, so the label follows
            // that resource if it changes at run time.
            label.SetDynamicResource(VisualElement.StyleProperty, "secondaryTitle");

            var grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(5)
            };
            grid.Children.Add(label);

            return new ViewCell
            {
                View = new Frame { Content = grid }
            };
        }
    }
}
