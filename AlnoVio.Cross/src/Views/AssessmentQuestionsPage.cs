/*
 * Shows the checklist questions for one assessment category and opens a wizard page for the tapped
 * question. The constructor stores identifiers that OnAppearing passes to the view model's Init
 * each time the page appears, and Question_Selected passes most of them on to the wizard's view
 * model. The hardware back button goes to the view model's BackCommand instead of the default pop.
 * The navigation helpers look at the top of the navigation stack before popping to root or pushing
 * a location page.
 */
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssessmentQuestionsPage : BasePage<AssessmentQuestionsViewModel>
    {
        string AssessmentStringId;
        string OrgString;
        string AssignmentStringId;
        string ModStart;
        string CategoryStringId;

        /// <summary>
        /// managerOnDuty is kept as ModStart, and assignmentStringId is read only when the location
        /// page is built.
        /// </summary>
        public AssessmentQuestionsPage(string assessmentStringId, string orgString, string managerOnDuty, string assignmentStringId, string categoryStringId)
        {
            InitializeComponent();
            this.ClearBackButton();
            AssessmentStringId = assessmentStringId;
            OrgString = orgString;
            ModStart = managerOnDuty;
            CategoryStringId = categoryStringId;
            AssignmentStringId = assignmentStringId;
        }

        async void Question_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            var stackList = Navigation.NavigationStack.LastOrDefault();

            // If a ChecklistWizardPage is already on top of the stack, the tap is ignored so a
            // second wizard is not pushed over it.
            if(stackList is ChecklistWizardPage)
            {
                return;
            }

            if (e.SelectedItem is ChecklistItemPresenter item)
            {               
                var page = new AssessmentWizardPage();               
                // Init runs after the push finishes and is sent back to the main thread, since a
                // ContinueWith callback may run on a pool thread.
                await Navigation.PushAsync(page).ContinueWith(t => 
                {
                    App.RunOnMainThread(() => 
                    {
                        // set data
                        (page.BindingContext as AssessmentWizardViewModel).Init(AssessmentStringId, CategoryStringId, item.ChecklistItem.Id, OrgString, ModStart);

                        if (sender is ListView listView)
                        {
                            // Clearing the selection lets the same question be tapped again,
                            // because this event fires only when the selected item changes.
                            listView.SelectedItem = null;
                        }
                    });
                });                
            }
        }
        protected override bool OnBackButtonPressed()
        {
            Logger.Info("Back button clicked from Question Selection");
            Task.Delay(150);
            ViewModel.BackCommand.ExecuteAsync(null).FireAndForgetSafeAsync(ViewModel);
            // Returning true stops the default pop, so only BackCommand decides where the user
            // goes.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // This runs on every appearance, including a return from the wizard, so the view model
            // is initialised again with the same ids.
            ViewModel?.Init(AssessmentStringId, OrgString, ModStart, CategoryStringId);
        }

        async void ReturnToAssessmentSelection()
        {

            // check navigation
            var page = Navigation.NavigationStack.LastOrDefault();
            Logger.Info("ReturnToAssessmentSelection");            

            if (page is AssessmentSelectionPage)
            {                
                return;
            }

            await Navigation.PopToRootAsync();
        }

        async void ReturnToLocationSelection()
        {
            // check navigation
            var page = Navigation.NavigationStack.LastOrDefault();
            Logger.Info("ReturnToAssessmentLocationSelection");
            if (page is AssessmentLocationPage)
            {
                return;
            }

            // The location page is pushed on top of this page with the assignment and assessment
            // ids, not popped back to.
            AssessmentLocationPage vm = new AssessmentLocationPage(AssignmentStringId, AssessmentStringId);
            await Navigation.PushAsync(vm);
        }

        private async void OnAssessmentCompleted(object sender, EventArgs args)
        {
            try
            {
                // The location page is pushed only when another page lies beneath this one on the
                // stack.
                if (Navigation.NavigationStack.Count > 1)
                {
                    ReturnToLocationSelection();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error popping Assessment question page on back press: " + ex.Message);
            }
        }
    }
}
