/*
 * Shows one checklist and opens a wizard page for a tapped item. The constructor stores the
 * checklist id and subscribes to the view model's completion event. Each time the page appears,
 * the view model is initialised with that id. A tap first checks whether the checklist has
 * expired; if it has, an alert is shown and the user is sent back to the root page. Otherwise a
 * wizard page for the item is pushed. The hardware back button runs the view model's complete
 * command, the completion event pops this page, and Dispose detaches the handler.
 */
using AlnoVio.Core;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Core.Services;
using Button = Xamarin.Forms.Button;
using ActivityIndicator = Xamarin.Forms.ActivityIndicator;
using Grid = Xamarin.Forms.Grid;
using Label = Xamarin.Forms.Label;
using ListView = Xamarin.Forms.ListView;
using Page = Xamarin.Forms.Page;
using Switch = Xamarin.Forms.Switch;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChecklistPage : BasePage<ChecklistViewModel>, IDisposable
    {
        /// <summary>
        /// Kept so OnAppearing can pass the same checklist id to the view model on every
        /// appearance.
        /// </summary>
        private int _checklistId;

        public ChecklistPage(int id)
        {
            InitializeComponent();

            this.ClearBackButton();

            _checklistId = id;

            ViewModel.OnChecklistCompleted += OnChecklistCompleted;
        }

        async void ChecklistItem_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            if (ViewModel.IsChecklistExpired)
            {
                Logger.Warn($"Current checklist ({ViewModel.Checklist.Name}) expired at {ViewModel.Checklist.DueDate} - returning user to checklist selection page.");
                ServiceLocator.Current.Resolve<ITimeService>()?.PrintTimeDelta();
                await DisplayAlert(AlnoVio.Core.Resources.AppResources.IntervalAlertTitle, 
                                    string.Format(AlnoVio.Core.Resources.AppResources.ChecklistExpiredFormat, 
                                                        ViewModel.Checklist.DueDate), 
                                    AlnoVio.Core.Resources.AppResources.OkButtonLabel);
                // The stored flag is reset to false before leaving, under its key exactly as
                // written.
                ServiceLocator.Current.Resolve<ISettingsService>().AddOrUpdate("ChecklsitOpenRequestInProgress", false);

                // Pops only when something sits below this page, so a page already at the root
                // stays where it is.
                if (Navigation.NavigationStack.Count > 1) await Navigation.PopToRootAsync();
            }
            else if (!(Navigation.NavigationStack.LastOrDefault() is ChecklistWizardPage))
            {
                // This branch runs only when no wizard is on top, so a second quick tap does not
                // stack another wizard page.
                var item = e.SelectedItem as ChecklistItemPresenter;

                if (item == null) return;

                // An item with no entity or an id below 1 (e.g. 0) cannot be opened; after the
                // alert the selection is cleared so the row can be tapped again.
                if (item.ChecklistItem == null || item.ChecklistItem.Id < 1)
                {
                    await DisplayAlert(AlnoVio.Core.Resources.AppResources.AlertItemCorrupt,
                                       string.Format(AlnoVio.Core.Resources.AppResources.ChecklistItemCorrupt,
                                                        ViewModel.Checklist.DueDate),
                                       AlnoVio.Core.Resources.AppResources.OkButtonLabel);


                    if (sender is ListView listView)
                    {
                        listView.SelectedItem = null;
                    }


                    return;
                }
                

                var page = new ChecklistWizardPage();

                // The wizard sends probe selections back through this page's view model.
                page.ProbeSelectionDelegate = ViewModel;

                // Init runs only after the push completes. Both Init and the selection reset are
                // moved onto the main thread because the continuation may run on another thread.
                // Clearing SelectedItem lets the same row raise ItemSelected again.
                await Navigation.PushAsync(page).ContinueWith(t =>
                {
                    App.RunOnMainThread(() =>
                    {
                        (page.BindingContext as ChecklistWizardViewModel).Init(item.ChecklistItem.Id);

                        if (sender is ListView listView) listView.SelectedItem = null;
                    });
                });
            }
        }

        protected override bool OnBackButtonPressed()
        {
            Logger.Info("Back button clicked from checklist");
            // Returning true stops the default back navigation. The command is started without
            // being awaited because this override must return synchronously.
            ViewModel.CompleteCommand.ExecuteAsync(null).FireAndForgetSafeAsync(ViewModel);
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Called again on every appearance, including on return from the wizard.
            ViewModel?.Init(_checklistId);
        }

        public void Dispose()
        {
            if (ViewModel != null)
            {
                ViewModel.Dispose();
                ViewModel.OnChecklistCompleted -= OnChecklistCompleted;
            }
        }

        private async void OnChecklistCompleted(object sender, EventArgs args)
        {
            try
            {
                // An exception escaping an async void handler would not reach any caller, so
                // failures here are only logged.
                if (Navigation.NavigationStack.Count > 1) // check first so we don't have issues on iphone
                {
                    await Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error popping Checklist page on checklist completion: " + ex.Message);
            }
        }
    }
}
