/*
 * Task page that hands user actions (add photo, add text, delete image, close, submit) to its view
 * model, initialised with the given TaskPresenter. The carousel's current-item event keeps track
 * of which slider image is selected, and that image is the one passed on for deletion. When the
 * view model raises OnTaskCompleted, the page pops itself off the navigation stack. Dispose
 * detaches both event handlers attached in the constructor.
 */
using System;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Extensions;
using AlnoVio.Cross.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlnoVio.Core.Models;
using AlnoVio.Logging;
using AlnoVio.Core.Resources;

namespace AlnoVio.Cross.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TaskPage : BasePage<TaskViewModel>, IDisposable
    {
        private TaskPresenter _task;
        /// <summary>
        /// Null until the carousel reports a SliderImage as its current item.
        /// </summary>
        private SliderImage currentImage;

        public TaskPage(TaskPresenter task)
        {
            InitializeComponent();
            this.ClearBackButton();
            carouselView = new CarouselView();
            carouselView.SetBinding(ItemsView.ItemsSourceProperty, "ObservableSliderSource");
            carouselView.CurrentItemChanged += OnCurrentItemChanged;
            currentImage = null;
            _task = task;
            ViewModel?.Init(_task);

            ViewModel.OnTaskCompleted += OnTaskCompleted;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel?.Refresh();
        }

        async void Delete_Image(object sender, EventArgs e)
        {
            ViewModel?.DeleteImage(currentImage);
        }

        async void Close_Window(object sender, EventArgs e)
        {
            ViewModel?.CloseWindow();
        }

        void Add_Text(object sender, EventArgs e)
        {
            ViewModel.PromptForTaskDescription();
        }

        async void Submit_Task(object sender, EventArgs e)
        {
            // Both a non-empty description and at least one slider image are required. If
            // SliderSource is null, the lifted comparison null < 1 is false, so that check does
            // not block submission.
            if (string.IsNullOrEmpty(ViewModel?.CustomTaskDescription) || ViewModel?.SliderSource?.Count < 1)
                this.Alert("Additional Inputs Required...", AppResources.TaskRequiredInputs, "OK");
            else
                await ViewModel?.SubmitTask();
        }

        private async void OnTaskCompleted(object sender, EventArgs args)
        {
            try
            {
                // Pops only when another page sits beneath this one. Errors are logged rather than
                // rethrown because the handler is async void.
                if (Navigation.NavigationStack.Count > 1)
                    await Navigation.PopAsync();
            }
            catch (Exception e)
            {
                Logger.Error($"Error popping Task page on completion: {e.Message}");
            }
        }

        async void Add_Photo(object sender, EventArgs e)
        {
            await ViewModel.AddPhoto().ConfigureAwait(false);
        }

        public void Dispose()
        {
            ViewModel.OnTaskCompleted -= OnTaskCompleted;
            carouselView.CurrentItemChanged -= OnCurrentItemChanged;
        }

        void OnCurrentItemChanged(object sender, CurrentItemChangedEventArgs e)
        {
            // The assignment runs for every item, so a non-SliderImage item resets currentImage to
            // null and leaves the delete button unchanged.
            if ((currentImage = e.CurrentItem as SliderImage) != null)
                ViewModel.TriggerDeleteButton(currentImage.IsResponseImage);
        }
    }
}
