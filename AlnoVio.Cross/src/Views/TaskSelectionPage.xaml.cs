/*
 * Code-behind for a page that lists tasks and hands its UI events to the view model. When the page
 * appears, the view model refreshes. Selecting a task pushes a TaskPage for it, then clears the
 * selection. The button handlers for cancel, submit, text, photo, image deletion and closing each
 * call a single view model method.
 */
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TaskSelectionPage : BasePage<TaskSelectionViewModel>
    {
        
        public TaskSelectionPage()
        {
            InitializeComponent();

            this.ClearBackButton();

        }



        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            // Runs on every appearance, including when a pushed TaskPage is popped, so the list is
            // reloaded after returning.
            await ViewModel?.Refresh();
        }


        public async void Task_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            // A null item, as when the selection is cleared, opens nothing.
            if (e.SelectedItem == null)
                return;


            var taskPresenter = e.SelectedItem as TaskPresenter;

            await ShowTask(taskPresenter);
            // Clearing after navigation lets the same row be chosen again later.
            ViewModel?.ClearSelection();

        }



        private async void Cancel_Task(object sender, System.EventArgs e)
        {
            ViewModel?.CancelTask();
        }

        private async void Submit_Task(object sender, System.EventArgs e)
        {
             ViewModel?.SubmitTask();
        }

        private async Task<bool> ShowTask(TaskPresenter task)
        {
            
             var lastPage = this.Navigation.NavigationStack.LastOrDefault();

            if(task.Task != null)
            {
                Logger.Info($"ShowTask({task.Task.ExternalTaskId})");
            }


            // A TaskPage already on top, for example after a quick second tap, stops another from
            // being pushed. The result is false when nothing is pushed.
            if (lastPage is TaskPage)
                return false;


            var page = new TaskPage(task);

            await Navigation.PushAsync(page);

            return true;
            
        }

        private async void Delete_Image(object sender, System.EventArgs e)
        {
              // Passes whichever image the carousel currently shows.
              ViewModel?.DeleteImage((SliderImage)taskSelectionCarouselView.CurrentItem);


        }

        private async void Close_Window(object sender, System.EventArgs e)
        {
            ViewModel?.CloseWindow();

        }

        private void Add_Text(object sender, System.EventArgs e)
        {
            
           ViewModel.PromptForTaskDescription();

        }

        private async void Add_Photo(object sender, System.EventArgs e)
        {

            // Nothing follows the await, so resuming off the UI thread does not affect this
            // handler.
            await ViewModel.AddPhoto().ConfigureAwait(false);
         
        }
    }
}
