/*
 * Debug mode page that only loads its XAML and keeps the base appearing behaviour.
 */
using AlnoVio.Cross.ViewModels;

namespace AlnoVio.Cross.Views
{
	public partial class DebugModePage : BasePage<DebugModeViewModel>
	{
		public DebugModePage()
		{
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}
	}
}
