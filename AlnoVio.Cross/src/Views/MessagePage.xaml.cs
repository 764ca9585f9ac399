/*
 * Shows one client message, hands it to the view model, and after a successful acknowledgement
 * returns navigation to the root page, logging any navigation error.
 */
using AlnoVio.Core.Resources;
using AlnoVio.Logging;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessagePage : BasePage<MessageViewModel>, IDisposable
    {
        private ClientMessagePresenter Message { get; set; }

        public MessagePage(ClientMessagePresenter message)
        {
            InitializeComponent();
            Message = message;
            // Init gets the same presenter that Acknowledged later passes back from the Message
            // property.
            ViewModel?.Init(message);
        }

        private async void Acknowledged(object sender, EventArgs e)
        {
            var result = await ViewModel?.Acknowledged(Message);
            // A false result leaves this page open.
            if (!result)
            {
                return;
            }

            try
            {
                // Pops only when pages sit above the root, so a root-only stack is left alone.
                if (Navigation.NavigationStack.Count > 1)
                {
                    await Navigation.PopToRootAsync();
                }
            }
            catch (Exception e1)
            {
                Logger.Error($"Error popping Message page on checklist completion: " +
                             $"{e1.Message}");
            }

        }

        public void Dispose()
        {
            ViewModel?.Dispose();
        }

    }
}
