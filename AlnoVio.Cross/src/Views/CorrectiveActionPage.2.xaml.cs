/*
 * Builds the item templates for the corrective action page in code rather than XAML. One template
 * shows each item's RawImage across a two-row grid, and the other builds a selectable cell. In
 * that cell, IsSelected drives both the frame's background colour, through a converter looked up
 * by key, and the visibility of a trailing icon-font glyph. Resource lookup checks the page first,
 * then the application, and the glyph's font family is chosen per runtime platform.
 */
namespace AlnoVio.Cross.Views
{
    using AlnoVio.Cross.ViewModels;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

	public partial class CorrectiveActionPage : BasePage<CorrectiveActionViewModel>
	{
		private static DataTemplate CreateImageTemplate()
		{
			// The factory runs once per realized item, so every item gets its own grid and image.
			return new DataTemplate(() =>
			{
				var grid = new Grid();
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

				var image = new Image { Aspect = Aspect.AspectFill };
				// Spanning both star rows makes the image fill the whole cell.
				Grid.SetRowSpan(image, 2);
				image.SetBinding(Image.SourceProperty, "RawImage");
				grid.Children.Add(image);

				return grid;
			});
		}

		private DataTemplate CreateCorrectiveActionTemplate()
		{
			return new DataTemplate(() =>
			{
				var frame = new Frame
				{
					IsClippedToBounds = true,
					Margin = new Thickness(0, 8, 0, 8),
					Padding = new Thickness(8)
				};
				// Resolved each time a cell is created; if the key is in neither resource
				// dictionary this is null and the binding has no converter.
				var selectedConverter = FindStaticResource("CorrectiveActionIsSelectedToColorConverter") as IValueConverter;
				frame.SetBinding(VisualElement.BackgroundColorProperty, new Binding("IsSelected", converter: selectedConverter));

				var grid = new Grid { HorizontalOptions = LayoutOptions.Center };
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				var descriptionLabel = new Label
				{
					Margin = new Thickness(4),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.Center,
					LineBreakMode = LineBreakMode.WordWrap
				};
				Grid.SetColumn(descriptionLabel, 0);
				descriptionLabel.SetBinding(Label.TextProperty, "Item.Description");
				// A dynamic resource lets later changes to the "secondaryTitle" style reach labels
				// already created.
				descriptionLabel.SetDynamicResource(VisualElement.StyleProperty, "secondaryTitle");
				grid.Children.Add(descriptionLabel);

				var checkLabel = new Label
				{
					Text = "\uE5CA",
					FontAttributes = FontAttributes.Bold,
					TextColor = Color.Green,
					Margin = new Thickness(4),
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.Center,
					FontFamily = MaterialIconsFontFamily
				};
				Grid.SetColumn(checkLabel, 1);
				// The glyph is shown only while the item's IsSelected is true, in step with the
				// background binding.
				checkLabel.SetBinding(VisualElement.IsVisibleProperty, "IsSelected");
				grid.Children.Add(checkLabel);

				frame.Content = grid;

				return new ViewCell { View = frame };
			});
		}

		private static string MaterialIconsFontFamily
		{
			get
			{
				// iOS refers to the font by name, while Android and UWP use a file path plus a '#'
				// family name; any other platform gets null.
				switch (Device.RuntimePlatform)
				{
					case Device.iOS:
						return "MaterialIcons-Regular";
					case Device.Android:
						return "MaterialIcons-Regular.ttf#Material Icons";
					case Device.UWP:
						return "Assets/Fonts/MaterialIcons-Regular.ttf#Material Icons";
					default:
						return null;
				}
			}
		}

		private object FindStaticResource(string key)
		{
			// Page resources are checked before application resources, so a page entry overrides
			// an app-wide one with the same key.
			if (Resources != null && Resources.TryGetValue(key, out var value))
			{
				return value;
			}

			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
			{
				return value;
			}

			return null;
		}
	}
}
