/*
 * Drives a task detail screen: Init loads a task presenter's text fields and all its stored images
 * into the slider, AddPhoto appends newly captured photos, DeleteImage removes them, and
 * SubmitTask pushes the entered title, description and slider images as a task response.
 * SliderSource is the list that capture and submit work with, and ObservableSliderSource is
 * rebuilt from it after each change so bound views receive a fresh collection; DeleteImage goes
 * the other way and rebuilds SliderSource from the observable one. Show raises change
 * notifications for the bound properties in one batch, so methods that change plain
 * auto-properties such as the prompt flags or the delete button call it afterward. SubmitTask
 * depends on Init having set SelectedTask and uses _isSubmitted to ignore a second call while one
 * is running.
 */
using Acr.UserDialogs;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Presenters;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using NativeMedia;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlnoVio.Cross.ViewModels
{
    public class TaskViewModel : BaseViewModel
    {
        private readonly IApp _app;
        private readonly ITimeService _timeService;
        private readonly ICustomerTaskResponseService _taskService;
        private readonly IDeviceInfoService _deviceInfoService;
        private readonly IDialogService _dialogService;
        private readonly IApiDataService _dataService;
        /// <summary>
        /// Field initializers run before the constructor body, so both services are resolved from
        /// the locator as soon as the view model is created, not passed in like the others.
        /// </summary>
        public IImageService _imageService = ServiceLocator.Current.Resolve<IImageService>();
        public IFileSystemService _fileSystemService = ServiceLocator.Current.Resolve<IFileSystemService>();

        /// <summary>
        /// The name encodes year, month, day, hour, minute and second of the network time, so two
        /// captures within the same second produce the same file name.
        /// </summary>
        public const string ImageFilenameFormat = "IMG_{0:yyyyMMdd-HHmmss}.jpeg";
        public string NewFileName => string.Format(ImageFilenameFormat, _timeService.NetworkTime);
        /// <summary>
        /// Read from settings on every access with false passed as the fallback, so a changed
        /// setting applies to the next capture without recreating the view model.
        /// </summary>
        private bool _savePhotosToAlbum => ServiceLocator.Current.Settings.GetBool("SavePhotosToDevice", false);
        /// <summary>
        /// Filled by ExecuteSaveTaskDescription and read by PromptForTaskDescription to pre-fill
        /// the next prompt.
        /// </summary>
        private string _lastEntryCustomText;
        private string _lastEntryTaskDescription;

        public event TaskCompleted OnTaskCompleted;
        public bool IsSynchronizing { get; set; }
        public TaskPresenter SelectedTask { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// Set when SubmitTask starts a submission and cleared on every exit path, so a repeated
        /// command invocation returns immediately instead of pushing the response twice.
        /// </summary>
        public bool _isSubmitted = false;

        private string _taskName;
        public string TaskName
        {
            get
            {
                return _taskName;
            }
            set
            {
                _taskName = value;
                OnPropertyChanged(nameof(TaskName));
            }
        }

        private string _taskDescription;
        public string TaskDescription
        {
            get
            {
                return _taskDescription;
            }
            set
            {
                _taskDescription = value;
                OnPropertyChanged(nameof(TaskDescription));
            }
        }

        private string _taskDate;
        public string TaskDate
        {
            get
            {
                return _taskDate;
            }
            set
            {
                _taskDate = value;
                OnPropertyChanged(nameof(TaskDate));
            }
        }

        private string _taskComments;
        public string TaskComments
        {
            get
            {
                return _taskComments;
            }
            set
            {
                _taskComments = value;
                OnPropertyChanged(nameof(TaskComments));
            }
        }

        private IList<SliderImage> _sliderSource;
        public IList<SliderImage> SliderSource
        {
            get
            {
                return _sliderSource;
            }
            set
            {
                _sliderSource = value;
                OnPropertyChanged(nameof(SliderSource));
            }
        }

        private double _imageHeight;
        public double ImageHeight
        {
            get
            {
                return _imageHeight;
            }
            set
            {
                _imageHeight = value;
                OnPropertyChanged(nameof(ImageHeight));
            }
        }

        /// <summary>
        /// Non-positive heights are ignored, so a 0 reported during layout keeps the previous
        /// value; the log line records the new and old height either way.
        /// </summary>
        public void SetImageHeight(double newHeight)
        {
            Logger.Info($"{newHeight} - {ImageHeight}");
            if (newHeight > 0)
            {
                ImageHeight = newHeight;
            }
        }

        private ObservableCollection<SliderImage> _observableSliderSource;
        public ObservableCollection<SliderImage> ObservableSliderSource
        {
            get
            {
                return _observableSliderSource;
            }
            set
            {
                _observableSliderSource = value;
                OnPropertyChanged(nameof(ObservableSliderSource));
            }
        }

        private bool _isAndroid;
        public bool IsAndroid
        {
            get
            {
                return _isAndroid;
            }
            set
            {
                _isAndroid = value;
                OnPropertyChanged(nameof(IsAndroid));
            }
        }

        private bool _isiOS;
        public bool IsiOS
        {
            get
            {
                return _isiOS;
            }
            set
            {
                _isiOS = value;
                OnPropertyChanged(nameof(IsiOS));
            }
        }

        /// <summary>
        /// These auto-properties raise no change notification themselves; the methods that set them
        /// call Show so bound views pick up the new values.
        /// </summary>
        public bool ShowDeleteButton { get; set; }
        public string PhotoPathFromPicker { get; set; }
        public bool PromptingForText { get; set; }
        public bool PromptingForTaskDescription { get; set; }
        public bool PromptingForImageSlider { get; set; }
        public string CustomText { get; set; }
        public string CustomTaskDescription { get; set; }

        private IAsyncCommand _saveTaskDescriptionCommand;
        /// <summary>
        /// Created on first access and then cached, so the same command instance is returned to
        /// every binding.
        /// </summary>
        public IAsyncCommand SaveTaskDescriptionCommand => _saveTaskDescriptionCommand ?? (_saveTaskDescriptionCommand = new AsyncCommand(ExecuteSaveTaskDescription, this));

        private AsyncCommand _submitTaskCommand;
        public AsyncCommand SubmitTaskCommand => _submitTaskCommand ?? (_submitTaskCommand = new AsyncCommand(SubmitTask, this));

        public TaskViewModel(ISettingsService settingsService, IApp app, ITimeService timeService,
            ICustomerTaskResponseService taskService, IDeviceInfoService deviceInfoService,
            IDialogService dialogService, IApiDataService dataService) : base(settingsService)
        {
            _app = app;
            _timeService = timeService;
            _taskService = taskService;
            _deviceInfoService = deviceInfoService;
            _dialogService = dialogService;
            _dataService = dataService;

            // Starting with empty collections means bindings never see null before Init loads the
            // real images.
            SliderSource = new List<SliderImage>();
            ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);
        }

        /// <summary>
        /// Being async void, callers cannot await this, and it may return to them at the image
        /// await, so the text fields can show before the images arrive.
        /// </summary>
        public async void Init(TaskPresenter task)
        {
            // Any runtime platform other than Android is treated as iOS for these two flags.
            if (Device.RuntimePlatform == "Android")
            {
                IsAndroid = true;
                IsiOS = false;
            }
            else
            {
                IsAndroid = false;
                IsiOS = true;
            }

            SelectedTask = task;
            SelectedTask.Touch();
            // Each field falls back to a placeholder text when the presenter or its value is null.
            TaskName = SelectedTask?.Title ?? "Name Not Found";
            TaskDescription = SelectedTask?.Description ?? "No Description";
            TaskDate = SelectedTask?.Date.ToString() ?? "No Date Found";
            TaskComments = SelectedTask?.Comments ?? "No Comments";

            if (task != null)
            {
                var taskId = task.Task.Id;
                // The slider is replaced wholesale with what storage holds, so photos captured
                // earlier but not yet submitted are dropped.
                IList<SliderImage> sliderImages = await GetAllImages(taskId);
                SliderSource = new List<SliderImage>(sliderImages);
                ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);
            }
            Show();
        }

        public void Refresh()
        {
            Show();
        }

        public void Show()
        {
            // Raises every bound property at once, including ones set without notification, so the
            // view fully re-reads its state.
            OnPropertyChanged("TaskTitle");
            OnPropertyChanged(nameof(TaskDescription));
            OnPropertyChanged(nameof(TaskDate));
            OnPropertyChanged(nameof(TaskComments));
            OnPropertyChanged(nameof(SelectedTask));
            OnPropertyChanged(nameof(PromptingForText));
            OnPropertyChanged(nameof(CustomText));
            OnPropertyChanged("Options");
            OnPropertyChanged(nameof(PromptingForTaskDescription));
            OnPropertyChanged(nameof(PromptingForImageSlider));
            OnPropertyChanged(nameof(ShowDeleteButton));
            OnPropertyChanged(nameof(SliderSource));
            OnPropertyChanged(nameof(ObservableSliderSource));
        }

        public void PromptForTaskDescription()
        {
            Logger.Info("Prompting user for a task description...");
            // A blank or whitespace previous entry leaves CustomTaskDescription as it is rather
            // than overwriting it.
            if (!string.IsNullOrWhiteSpace(_lastEntryTaskDescription))
            {
                Logger.Info("Pre-populating with text description from last entry...");
                CustomTaskDescription = _lastEntryTaskDescription;
            }
            PromptingForTaskDescription = true;
            Show();
        }

        /// <summary>
        /// A new options object is built on every access, so Name picks up a fresh timestamp for
        /// each capture; photos are scaled so the larger side is at most 1024 pixels.
        /// </summary>
        private StoreCameraMediaOptions DefaultMediaOptions => new StoreCameraMediaOptions
        {
            DefaultCamera = CameraDevice.Rear,
            Directory = "Brirevan_Temp",
            Name = NewFileName,
            PhotoSize = PhotoSize.MaxWidthHeight,
            MaxWidthHeight = 1024,
            SaveToAlbum = _savePhotosToAlbum
        };

        public async Task AddPhoto()
        {
            Logger.Info("Take photo clicked");
            try
            {
                // iOS captures through MediaGallery with an Essentials camera permission request,
                // while every other platform goes through CrossMedia.
                if (Device.RuntimePlatform == "iOS")
                {
                    //ios
                    if (!MediaGallery.CheckCapturePhotoSupport())
                    {
                        return;
                    }
                    // A denied permission returns quietly without a dialog; only a thrown
                    // permission exception reaches the settings prompt below.
                    var permissionStatus = await Permissions.RequestAsync<Permissions.Camera>();
                    if(permissionStatus != PermissionStatus.Granted)
                    {
                        return;
                    }
                    IMediaFile mediaFile = await MediaGallery.CapturePhotoAsync(CancellationToken.None);
                    if (mediaFile == null)
                    {
                        Logger.Error("MediaPicker returned null object.");
                        return;
                        
                    }
                    // The captured photo is stored in the task images folder and the slide keeps
                    // that stored path, not the temporary media file.
                    var taskImageSubFolder = await _fileSystemService.GetTaskImagesSubFolder();
                    PhotoPathFromPicker = (await _imageService.LoadPhotoAsync(mediaFile, taskImageSubFolder.Path));
                    if (PhotoPathFromPicker is null)
                    {
                        Logger.Error($"PhotoPathFromPicker encountered an issue... FilePath: {PhotoPathFromPicker} - FileName: {mediaFile.NameWithoutExtension}");
                        return;
                    }
                    var source = await _imageService.BuildImageSource(mediaFile);
                    // IsResponseImage true marks the photo as part of the user's response, as
                    // opposed to images that came with the task.
                    var newSlide = new SliderImage { ImageUrl = PhotoPathFromPicker, RawImage = source, IsResponseImage = true };
                    SliderSource.Add(newSlide);

                }
                else
                {
                    // Both checks must pass; a device that supports capture but has no available
                    // camera falls to the log-and-return branch.
                    if (CrossMedia.Current.IsTakePhotoSupported && CrossMedia.Current.IsCameraAvailable)
                    {
                        //android
                        await CrossMedia.Current.Initialize();

                        var mediaFile = await CrossMedia.Current.TakePhotoAsync(DefaultMediaOptions, CancellationToken.None);
                        if (mediaFile is null)
                        {
                            Logger.Error($"MediaFile encountered an issue...");
                            return;
                        }
                        // Unlike the iOS branch, the slide keeps the path the plugin saved to
                        // directly, with no copy into the task images folder.
                        var source = await _imageService.BuildImageSource(mediaFile.Path);
                        var newSlide = new SliderImage { ImageUrl = mediaFile.Path, RawImage = source, IsResponseImage = true };
                        SliderSource.Add(newSlide);
                    }
                    else
                    {
                        Logger.Info("Camera is not supported.");
                        return;
                    }
                }

                // Rebuilding the observable copy after SliderSource changed makes the new slide
                // visible, and the image slider is opened to show it.
                ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);
                PromptingForImageSlider = true;
                Show();
            }
            catch (Xamarin.Essentials.PermissionException)
            {
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
                if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton))
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (MediaPermissionException)
            {
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
                if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton))
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error using camera: " + ex.Message);
            }
        }

        /// <summary>
        /// IsSynchronizing and StatusMessage are auto-properties, so their change notifications are
        /// raised by hand after each assignment.
        /// </summary>
        private void TaskSynchronizationStarted(object sender = null)
        {
            IsBusy = true;
            IsSynchronizing = true;
            OnPropertyChanged(nameof(IsSynchronizing));
            StatusMessage = $"Synchronizing Tasks";
            OnPropertyChanged(nameof(StatusMessage));
        }

        /// <summary>
        /// Refresh runs before IsBusy is cleared, so the view re-reads its state while still marked
        /// busy.
        /// </summary>
        private void TaskSynchronizationCompleted()
        {
            StatusMessage = $"Tasks Synchronized.";
            OnPropertyChanged(nameof(StatusMessage));
            IsSynchronizing = false;
            OnPropertyChanged(nameof(IsSynchronizing));
            Refresh();
            IsBusy = false;
        }

        /// <summary>
        /// Task images come first with IsResponseImage false, followed by response images with
        /// IsResponseImage true, so the slider always shows the task's own images before the
        /// response photos.
        /// </summary>
        public async Task<IList<SliderImage>> GetAllImages(int taskId)
        {
            Logger.Info($"LoadImages({taskId})");
            IList<SliderImage> images = new List<SliderImage>();
            try
            {
                var taskImages = _taskService.GetTaskImages(taskId);

                foreach (var ti in taskImages)
                {
                    var imageSource = await _imageService.BuildImageSource(ti.LocalImagePath);
                    images.Add(new SliderImage { ImageUrl = ti.LocalImagePath, IsResponseImage = false, RawImage = imageSource });
                }

                var taskResponseImages = _taskService.GetTaskResponseImages(taskId);
                foreach (var tri in taskResponseImages)
                {
                    var imageSource = await _imageService.BuildImageSource(tri.LocalImagePath);
                    images.Add(new SliderImage { ImageUrl = tri.LocalImagePath, IsResponseImage = true, RawImage = imageSource });
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to fetch images for taskId: {taskId}, error: {ex.Message}");
            }
            Show();
            return images;
        }

        /// <summary>
        /// Builds a response from CustomText and CustomTaskDescription, validates tokens, pushes it
        /// with the slider images, then reloads the slider from storage.
        /// </summary>
        public async Task SubmitTask()
        {
            if (_isSubmitted)
            {
                Logger.Info("SubmitTask() has already been selected. Returning.....");
                return;
            }

            // With no selected task nothing is pushed, but loading is still hidden and
            // OnTaskCompleted is still raised below.
            if (SelectedTask != null)
            {
                _isSubmitted = true;
                var response = new TaskResponseDefinition();
                response.ResponseTitle = CustomText;
                response.ResponseDescription = CustomTaskDescription;
                response.TaskId = SelectedTask.Task.Id;
                response.ExternalTaskId = SelectedTask.Task.ExternalTaskId;
                try
                {
                    _dialogService?.ShowLoading(AppResources.Syncing);
                    bool isTokenValid;
                    try
                    {
                        Logger.Info("Validating token prior to pushing task response data.");
                        isTokenValid = await _dataService.RefreshTokens(false, true);
                        Logger.Info($"Is token valid: {isTokenValid}");
                    }
                    catch (UnauthorizedAccessException uex)
                    {
                        Logger.Error($"Refresh failed while pushing task responses to server! Tokens are invalid. Signing out. {uex.Message}");
                        // Invalid tokens sign the user out; returning here skips OnTaskCompleted.
                        _dialogService?.HideLoading();
                        _isSubmitted = false;
                        Settings.ResetTokens();
                        ((App)Application.Current).DispatchAuthenticationChanged(false, false);
                        return;
                    }

                    // The whole slider list is passed, including images loaded from the task
                    // itself that carry IsResponseImage false.
                    await _taskService.PushTaskResponseEntry(response, SliderSource);
                    // Reloading from storage after the push makes the slider show what is now
                    // stored instead of the in-memory list.
                    IList<SliderImage> sliderImages = await GetAllImages(SelectedTask.Task.Id);
                    SliderSource = new List<SliderImage>(sliderImages);
                    ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error saving Response. Text: {CustomText}, Description: {CustomTaskDescription}, " +
                        $"TaskId: {SelectedTask.Task.Id}, ExternalTaskId: {SelectedTask.Task.ExternalTaskId}, Error: {ex.Message}");
                    await _dialogService.DisplayAlertAsync(AppResources.TimedLogsSaveError, null, AppResources.OkButtonLabel);
                }
            }
            // Reached after success, a caught error, or no selected task, so the loading dialog is
            // hidden in each of those cases.
            _dialogService?.HideLoading();
            // Raised only when a handler is subscribed.
            OnTaskCompleted?.Invoke(this, EventArgs.Empty);
            _isSubmitted = false;
            Show();
        }

        /// <summary>
        /// Only updates the flag; Show is what tells the view to show or hide the delete button.
        /// </summary>
        public void TriggerDeleteButton(bool displayDelete)
        {
            ShowDeleteButton = displayDelete;
            Show();
        }

        /// <summary>
        /// Closing only hides the slider; the captured images stay in SliderSource until deleted or
        /// reloaded.
        /// </summary>
        public async Task CloseWindow()
        {
            PromptingForImageSlider = false;
            Show();
        }

        /// <summary>
        /// A null image is logged and ignored; otherwise the item is removed from the observable
        /// list and SliderSource is rebuilt from what remains, so both lists hold the same images.
        /// </summary>
        public async Task DeleteImage(SliderImage current)
        {
            if (current is null)
            {
                Logger.Info("Task Image not found!");
                return;
            }
            // Remove uses the collection's equality check, so an image not present leaves the list
            // unchanged and the rebuild below still runs.
            ObservableSliderSource.Remove(current);
            SliderSource = new List<SliderImage>();
            foreach (var item in ObservableSliderSource)
            {
                SliderSource.Add(item);
            }
            ObservableSliderSource = new ObservableCollection<SliderImage>(SliderSource);
            Show();
        }
        /// <summary>
        /// Remembers the saved description so the next PromptForTaskDescription pre-fills it, then
        /// closes the description prompt.
        /// </summary>
        private async Task ExecuteSaveTaskDescription()
        {
            _lastEntryTaskDescription = CustomTaskDescription;
            PromptingForTaskDescription = false;
            Show();
        }

        /// <summary>
        /// Only delegates to the base class; nothing else is released here.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
