/*
 * Lists assessments and refreshes the view model each time the page appears, including on return
 * from a pushed page. On a tap, it either shows why the assessment can't be opened or fetches its
 * assignment and pushes a location page. The fetch and navigation are bracketed by the view
 * model's synchronization start and completion calls. The selection is cleared in both branches.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Core.Resources;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssessmentSelectionPage : BasePage<AssessmentSelectionViewModel>
    {
        public ObservableCollection<string> Assessments { get; set; }

        public AssessmentSelectionPage()
        {
            InitializeComponent();
            this.ClearBackButton();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            this.ViewModel?.Refresh(false);
        }

        public async void Assessment_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            // ListView raises this event with a null item when the selection is cleared, and that
            // call is ignored.
            if (e.SelectedItem == null)
            {
                return;
            }

            var assessment = e.SelectedItem as AssessmentPresenter;

            if (!this.ViewModel.CanOpenAssessment(assessment, out var error))
            {
                this.Alert(AppResources.AssessmentAlertTitle, error, "OK");
            }
            else
            {
                this.ViewModel?.NativeSynchronizationStarted(0);

                this.ViewModel.Assessment_Selected(assessment);
                // The id is read only after Assessment_Selected has run, and the same value drives
                // both the fetch and the page.
                var assignmentIdString = ViewModel.AssignmentIdString;

                Logger.Info("Assignment Id String: " + assignmentIdString);

                await this.ViewModel?.GetAssignment(assignmentIdString);

                await this.ShowAssignment(assignmentIdString, assessment.AssessmentStringId);

                this.ViewModel?.NativeSynchronizationCompleted();
            }

            this.ViewModel.ClearSelection();
        }

        private async Task<bool> ShowAssignment(string assignmentIdString, string assessmentStringId)
        {
            var current = Navigation.NavigationStack.LastOrDefault();
            Logger.Info($"ShowAssessment({assignmentIdString}/{assessmentStringId})");

            // This prevents stacking a second location page when one is already on top; in that
            // case it returns false without navigating.
            if (current is AssessmentLocationPage)
            {
                return false;
            }

            var locationPage = new AssessmentLocationPage(assignmentIdString, assessmentStringId);
            await Navigation.PushAsync(locationPage);
            return true;
        }
    }
}
