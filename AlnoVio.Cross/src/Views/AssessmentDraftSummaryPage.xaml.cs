/*
 * Code-behind for a draft assessment summary page. It keeps the assessment, org and assignment ids
 * it was given, passes the first two to the view model's Init each time the page appears, and
 * forwards list selection, save and cancel taps to the view model. Saving runs the save command,
 * navigates back, then runs sync. The view model raises a prompt event, which this page answers by
 * pushing a modal corrective action page. That page calls back through the Canceled or Completed
 * methods, which clear the IsShowingCorrectiveAction flag and refresh. Dispose releases the view
 * model and removes the event handler.
 */
using System;
using System.Linq;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssessmentDraftSummaryPage : BasePage<AssessmentDraftSummaryViewModel>, IDisposable, ICorrectiveActionDelegate
    {
        private string AssessmentStringId;
        private string OrgString;
        private string AssignmentStringId;

        public AssessmentDraftSummaryPage(string assessmentStringId, string orgString, string assignmentStringId)
        {
            InitializeComponent();

            this.ClearBackButton();

            AssessmentStringId = assessmentStringId;
            OrgString = orgString;
            AssignmentStringId = assignmentStringId;
            ViewModel.OnPromptForCorrectiveAction += PromptForCorrectiveAction;
        }

        private async void AssessmentItem_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            var selectedItem = e.SelectedItem as Presenters.ChecklistItemPresenter;

            ViewModel.ItemSelected(selectedItem);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Init runs on every appearance, not only the first, using the ids stored by the
            // constructor.
            ViewModel?.Init(AssessmentStringId, OrgString);
        }

        public void Dispose()
        {
            if (ViewModel != null)
            {
                ViewModel.Dispose();
                ViewModel.OnPromptForCorrectiveAction -= PromptForCorrectiveAction;
            }

        }

        private async void OnAssessmentCompleted(object sender, EventArgs args)
        {
            try
            {
                // A stack count of 1 means no page lies beneath this one, so nothing happens.
                if (Navigation.NavigationStack.Count > 1)
                {
                    ReturnToLocationSelection();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error popping Assessment question page on back press: {ex.Message}");
            }
        }

        private async void Save_Clicked(object sender, EventArgs e)
        {
            Logger.Info("Save clicked");

            await ViewModel.SaveCommand.ExecuteAsync(null);
            
            // This call is not awaited, so the sync command starts while the navigation may still
            // be running.
            ReturnToAssessmentSelection();

            await ViewModel.SyncCommand.ExecuteAsync(null);
        }

        private async void ReturnToAssessmentSelection()
        {
            var preivous = Navigation.NavigationStack.LastOrDefault();
            Logger.Info("ReturnToAssessmentSelection");
            // If the top page is already the selection page, nothing is popped. Otherwise the
            // whole stack pops back to its root.
            if (preivous is AssessmentSelectionPage)
            {
                return;
            }
            
            await Navigation.PopToRootAsync();
        }

        private async void ReturnToLocationSelection()
        {
            var preivous = Navigation.NavigationStack.LastOrDefault();
            Logger.Info("ReturnToAssessmentLocationSelection");
            if (preivous is AssessmentLocationPage)
            {
                return;
            }

            // The assignment id comes first and the assessment id second. The org string is not
            // passed on.
            var page = new AssessmentLocationPage(AssignmentStringId, AssessmentStringId);
            await Navigation.PushAsync(page);
        }

        private void Cancel_Clicked(object sender, EventArgs e)
        {
            Logger.Info("Cancel clicked");
            ViewModel.ClearSelection();
            // The selection is cleared before the cancel command runs.
            ViewModel.CancelCommand.Execute(null);
        }

        /// <summary>
        /// Static, so one lock is shared by every instance of this page.
        /// </summary>
        private static object _correctiveActionLockHandle = new object();

        private void PromptForCorrectiveAction(object sender, ActionArgs args)
        {
            // This unlocked check skips the lock while a prompt is already showing. The check
            // inside the lock stops a second prompt that got in first from pushing a second modal.
            if (ViewModel.IsShowingCorrectiveAction)
            {
                return;
            }

            lock (_correctiveActionLockHandle)
            {
                if (ViewModel.IsShowingCorrectiveAction)
                {
                    return;
                }

                // The flag is set before the push, so later prompts return early until Canceled or
                // Completed clears it.
                ViewModel.IsShowingCorrectiveAction = true;
                var page = new CorrectiveActionPage(this, args.ChecklistItem, args.ChecklistValue, isAssessmentItem: true, isDraftSummaryItem: true);
                Navigation.PushModalAsync(new NavigationPage(page));
            }

           
        }

        public void OnCorrectiveAction_Canceled()
        {
            // This clears the flag and validation errors only when a corrective action was
            // showing. The refresh runs either way.
            CancelCorrectiveAction();

            ViewModel?.Refresh();
        }

        public async void OnCorrectiveAction_Completed()
        {
            // Unlike the cancel path, the flag is cleared here without checking it first.
            ViewModel.IsShowingCorrectiveAction = false;

            ViewModel.ClearCA();
            ViewModel?.Refresh();
        }

        private void CancelCorrectiveAction()
        {
            if (!ViewModel.IsShowingCorrectiveAction)
            {
                return;
            }

            ViewModel.IsShowingCorrectiveAction = false;
            ViewModel.ResetValidationErrors();
        }
    }
}
