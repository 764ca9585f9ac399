/*
 * Lists an assessment's categories and routes the user onward. Choosing a category opens the
 * questions page for it, and the draft button runs the view model's draft command and opens a
 * draft summary. The exit handler and the hardware back button leave the page. The identifiers
 * given to the constructor are kept on the page and passed on to the pages it opens, while the
 * view model gets only the assessment and organisation ids. Before drafting or leaving, the page
 * asks the view model whether the assessment is incomplete; if it is, a confirm dialog decides,
 * and otherwise the action goes ahead.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Services;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssessmentCategoryPage : BasePage<AssessmentCategoryViewModel>
    {
        public ObservableCollection<string> Categories { get; set; }
        string AssessmentStringId { get; set; }
        string OrgString { get; set; }
        string ManagerOnDuty { get; set; }
        string AssignmentStringId { get; set; }


        /// <summary>
        /// The assessment and organisation ids are set on the view model here, before the page
        /// first appears and OnAppearing calls Refresh.
        /// </summary>
        public AssessmentCategoryPage(string assessmentStringId, string orgString, string managerOnDuty, string assignmentStringId)
        {
            InitializeComponent();

            // With the navigation bar's back arrow hidden, leaving goes through ExitCategories or
            // OnBackButtonPressed, and both can ask for confirmation first.
            NavigationPage.SetHasBackButton(this, false);

            AssessmentStringId = assessmentStringId;
            OrgString = orgString;
            ManagerOnDuty = managerOnDuty;
            AssignmentStringId = assignmentStringId;
            ViewModel.AssessmentIdString = assessmentStringId;
            ViewModel.OrgIdString = orgString;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, including the return from a questions or draft summary
            // page that this page pushed.
            ViewModel?.Refresh();
        }

        public async void Category_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            // A null item arrives when the selection is cleared, and it is ignored so that
            // clearing does not navigate.
            if (e.SelectedItem == null)
                return;

            // Items are expected to be AssessmentCategoryPresenter, because item.Category is read
            // below.
            var item = e.SelectedItem as AssessmentCategoryPresenter;

            ViewModel.Category_Selected(item);

            await ShowQuestions(AssessmentStringId, OrgString, ManagerOnDuty, item.Category.CategoryId);

            // Runs only after the push has completed, so the tapped row is deselected and the same
            // category can be picked again on return.
            ViewModel.ClearSelection();
        }

        async Task<bool> IsCompleteAsync()
        {
            bool complete = false;

            if (ViewModel?.IsAssessmentIncomplete() ?? false)
            {
                complete = await ServiceLocator.Current.Resolve<IDialogService>().DisplayConfirmAsync(
                                         AppResources.AssessmentToDraftSummaryMessage,
                                         AppResources.AssessmentIncomplete,
                                         AppResources.OkButtonLabel,
                                         AppResources.CancelButton);
            }
            else
                complete = true;

            return complete;
        }

        async void Draft_Clicked(object sender, System.EventArgs e)
        {
            var yes = false;

            // The null-conditional with ?? false treats a missing view model as not incomplete, so
            // no prompt is shown.
            if (ViewModel?.IsAssessmentIncomplete() ?? false)
            {
                yes =  await ServiceLocator.Current.Resolve<IDialogService>().DisplayConfirmAsync(
                                         AppResources.AssessmentToDraftSummaryMessage,
                                         AppResources.AssessmentIncomplete,
                                         AppResources.OkButtonLabel,
                                         AppResources.CancelButton);
            }
            else
                yes = true;

            if (yes)
            {
                // The draft command runs before the stack check below, so drafting happens even
                // when the summary page is already on top.
                ViewModel.DraftCommand.Execute(null);

                var current = Navigation.NavigationStack.LastOrDefault();

                Logger.Info("ShowDraftSummary");

                if (current is AssessmentDraftSummaryPage)
                    return; // already there

                // The summary page gets the assessment, organisation and assignment ids but not
                // the manager on duty.
                AssessmentDraftSummaryPage selectionPage = new AssessmentDraftSummaryPage(AssessmentStringId, OrgString, AssignmentStringId);

                await Navigation.PushAsync(selectionPage);
            }
            else
            {
                Logger.Info("User Canceled Draft Navigation");
            }
        }


        async void ExitCategories(object sender, System.EventArgs e)
        {
            var yes = false;

            // Uses the same incomplete check as drafting, but with the message for going back.
            if (ViewModel?.IsAssessmentIncomplete() ?? false)
            {
                yes = await ServiceLocator.Current.Resolve<IDialogService>().DisplayConfirmAsync(
                                         AppResources.AssessmentToCategoryBack,
                                         AppResources.AssessmentIncomplete,
                                         AppResources.OkButtonLabel,
                                         AppResources.CancelButton);
            }
            else
                yes = true;

            if (yes)
            {
                // Pops this page, returning to whichever page pushed it.
                await Navigation.PopAsync();
            }
            else
            {
                Logger.Info("User declined to leave assessment categories");
            }
        }

        protected override bool OnBackButtonPressed()
        {
            Logger.Info("Back button clicked from Category Selection - alerting user");
            var confirmed = false;

            if (ViewModel?.IsAssessmentIncomplete() ?? false)
            {
                // Display and pop are queued to the main thread because this override must return
                // synchronously.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    confirmed = await this.ConfirmYesNo(
                                         AppResources.AssessmentToCategoryBack,
                                         AppResources.AssessmentIncomplete,
                                         AppResources.OkButtonLabel,
                                         AppResources.CancelButton);
                    if (confirmed)
                        await Navigation.PopAsync();
                });
            }
            else
                confirmed = true;


            if (confirmed)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopAsync();
                });
            }
            else
            {
                Logger.Info("User declined to leave assessment categories");
            }

            // Returning true stops the platform's default back handling, so any pop happens only
            // in the queued callbacks.
            return true;
        }

        /// <summary>
        /// Pushes a questions page for the chosen category and returns true, or returns false
        /// without pushing when the top page is an AssessmentSelectionPage; Category_Selected
        /// ignores the result.
        /// </summary>
        async Task<bool> ShowQuestions(string assessmentStringId, string orgString, string managerOnDuty, string categoryStringId)
        {
            var current = Navigation.NavigationStack.LastOrDefault();

            Logger.Info($"ShowAssessments({assessmentStringId}/{orgString}/{managerOnDuty})");

            if (current is AssessmentSelectionPage)
                return false; // already there


            // The questions page also gets the assignment id stored on the page, which is not one
            // of this method's parameters.
            AssessmentQuestionsPage selectionPage = new AssessmentQuestionsPage(assessmentStringId, orgString, managerOnDuty, AssignmentStringId, categoryStringId);

            await Navigation.PushAsync(selectionPage);

            return true;
        }
    }
}
