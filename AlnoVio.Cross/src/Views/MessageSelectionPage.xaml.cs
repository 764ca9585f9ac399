/*
 * Lists messages and opens a detail page for a message, either when the user picks one or when the
 * app raises an open request for a message id. Both paths end in ShowMessage, which pushes a
 * MessagePage onto the navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using AlnoVio.Logging;
using AlnoVio.Cross.Presenters;
using System.Threading.Tasks;
using AlnoVio.Cross.Extensions;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.ViewModels;

namespace AlnoVio.Cross.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MessageSelectionPage : BasePage<MessageSelectionViewModel>, IDisposable
	{
		public MessageSelectionPage()
		{
			InitializeComponent();
			((App)Application.Current).OnMessageOpenRequested += App_OnMessageOpenRequested;
			this.ClearBackButton();
		}

		private void App_OnMessageOpenRequested(int messageId, bool refresh = true)
		{
			Logger.Info($"App_OnMessageOpenRequested()");

			App.RunOnMainThread(() =>
			{
				// Messages are reloaded before the lookup so the requested id is searched in the
				// current list; with no match, nothing is shown.
				ViewModel.LoadMessages();

				var message = ViewModel.Messages.FirstOrDefault(x => x.ExternalMessageId == messageId);
				if (message == null)
				{
					Logger.Info($"The message does not exist for message id: {messageId}; the message does not exist in ViewModel.");
					return;
				}

				ShowMessage(message);
			});
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			ViewModel?.Refresh(false);
		}

		public async void Message_Selected(object sender, SelectedItemChangedEventArgs e)
		{
			// A null selection, such as after the selection is cleared, is ignored.
			if (e.SelectedItem == null)
			{
				return;
			}

			var message = e.SelectedItem as ClientMessagePresenter;
			await ShowMessage(message).ConfigureAwait(true);

			// Clearing the selection after navigation lets the same item be tapped again.
			ViewModel?.ClearSelection();
		}

		private async Task<bool> ShowMessage(ClientMessagePresenter message)
		{
			// A null Message only skips logging; the detail page is still pushed.
			if (message.Message != null)
			{
				Logger.Info($"ShowMessage({message.Message.ExternalMessageId})");
			}

			var messageDetail = new MessagePage(message);
			await Navigation.PushAsync(messageDetail).ConfigureAwait(true);

			return true;
		}
		
		public void Dispose()
		{
			((App)Application.Current).OnMessageOpenRequested -= App_OnMessageOpenRequested;
			ViewModel?.Dispose();
		}
	}
}
