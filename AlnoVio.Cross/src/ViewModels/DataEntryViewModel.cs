/*
 * Base view model for answering one checklist item, generic over the value type stored on that
 * item. Init must run first. It stores the item, casts the item's Value into DataValue, starts a
 * background check for the item's reference image and raises change notifications. The photo and
 * text commands then write their results onto DataValue through AddPhotoId and AddTextBlob.
 * Subclasses supply IsValid and the Save behind SaveCommand. Show re-raises notifications for a
 * fixed list of display properties, and OnPropertyChanged sends each one to the main thread, so
 * background continuations can call Show.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Autofac;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Acr.UserDialogs;
using LabelHtml.Forms.Plugin.Abstractions;
using PCLStorage;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Xamarin.Essentials;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using AlnoVio.Core;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AppResources = AlnoVio.Core.Resources.AppResources;

namespace AlnoVio.Cross.ViewModels
{
    /// <summary>
    /// The class constraint lets Init use an as-cast, so DataValue becomes null when the item's
    /// Value is some other IChecklistValue type.
    /// </summary>
    public abstract class DataEntryViewModel<TValue> : INotifyPropertyChanged, IDataEntryViewModel, IErrorHandler where TValue : class, IChecklistValue
    {
        #region Instance Variables

        /// <summary>
        /// This field is not assigned in this class. A subclass must set it before Init runs with
        /// an image id, and before a photo is taken on iOS, because both paths call it.
        /// </summary>
        protected IFileSystemService _fileSystemService;
        /// <summary>
        /// This field and the next are resolved from the service locator at field initialisation,
        /// before any constructor body runs.
        /// </summary>
        public ITimeService _timeService = ServiceLocator.Current.Resolve<ITimeService>();
        public IImageService _imageService = ServiceLocator.Current.Resolve<IImageService>();

        private IAsyncCommand _saveCommand;
        private IAsyncCommand _saveTextCommand;
        private IAsyncCommand _addTextCommand;
        private IAsyncCommand _addPhotoCommand;

        /// <summary>
        /// Yields an eight-digit date, a hyphen and a six-digit time between "IMG_" and ".jpeg", so
        /// two photos named within the same second get the same name.
        /// </summary>
        public const string ImageFilenameFormat = "IMG_{0:yyyyMMdd-HHmmss}.jpeg";

        /// <summary>
        /// Holds the text from the last SaveText on this instance, so the next text prompt can be
        /// prefilled with it.
        /// </summary>
        private string _lastEntryCustomText;

        private bool _canSelectNa = false;
        private bool _canAddPhoto = false;
        private bool _canAddText = false;
        private bool _hasPreviousValue = false;
        private bool _isIOS = false;
        private bool _isHTMLSupported = false;


        private bool _isDishTemp = false;
        /// <summary>
        /// Backs both HtmlString and HtmlDescription, so setting either one changes what the other
        /// returns.
        /// </summary>
        private HtmlLabel _htmlString;

        #endregion

        #region Abstract Members

        public abstract bool IsValid { get; }
        /// <summary>
        /// Wrapped by SaveCommand.
        /// </summary>
        protected abstract Task Save();

        #endregion

        #region Public Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected ChecklistItem ChecklistItem { get; set; }
        public IWizardDelegate Wizard { get; set; }
        public TValue DataValue { get; set; }
        /// <summary>
        /// Starts true, so CaptionContainerRowSpan is 1 until InitImage finds no file. It also
        /// stays true when the item has no image id. It raises no notification of its own; Show
        /// covers its dependent row span.
        /// </summary>
        public bool HasImage { get; set; } = true;
        public virtual string UserInput { get; set; }

        public string NewFileName
        {
            // Re-evaluated on every read from the current network time, so each read of
            // DefaultMediaOptions gets a fresh name.
            get { return string.Format(ImageFilenameFormat, _timeService.NetworkTime ); }
        }

        /// <summary>
        /// Read from settings on every access, and false when the "SavePhotosToDevice" key is
        /// unset.
        /// </summary>
        private bool _savePhotosToAlbum
        {
            get
            {
                return ServiceLocator.Current.Settings.GetBool("SavePhotosToDevice", false);
            }
        }

        public string PhotoPath {get;set;}

        /// <summary>
        /// Plain auto-property with no notification. PromptForText and SaveText call Show after
        /// changing it so bindings see the new value.
        /// </summary>
        public bool PromptingForText { get; set; }
        public string CustomText { get; set; }

        /// <summary>
        /// Like the flag properties below, the setter notifies even when the value is unchanged.
        /// </summary>
        public virtual bool CanSelectNa
        {
            get
            {
                return _canSelectNa;
            }
            set
            {
                _canSelectNa = value;
                OnPropertyChanged("CanSelectNa");
            }
        }

        public virtual bool CanAddPhoto
        {
            get
            {
                return _canAddPhoto;
            }
            set
            {
                _canAddPhoto = value;
                OnPropertyChanged("CanAddPhoto");
            }
        }

        public virtual bool CanAddText
        {
            get
            {
                return _canAddText;
            }
            set
            {
                _canAddText = value;
                OnPropertyChanged("CanAddText");
            }
        }

        public virtual bool HasPreviousValue
        {
            get
            {
                return _hasPreviousValue;
            }
            set
            {
                _hasPreviousValue = value;
                OnPropertyChanged("HasPreviousValue");
            }
        }

        public bool IsIOS
        {
            get
            {
                return _isIOS;
            }
            set
            {
                _isIOS = value;
                OnPropertyChanged("IsIOS");
            }
        }

        public bool IsHTMLSupported
        {
            get
            {
                return _isHTMLSupported;
            }
            set
            {
                _isHTMLSupported = value;
                OnPropertyChanged("IsHTMLSupported");
            }
        }

        public virtual bool IsDishTemp
        {
            get
            {
                return _isDishTemp;
            }
            set
            {
                _isDishTemp = value;
                OnPropertyChanged("IsDishTemp");
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Builds the image path inside the checklist image pack folder and records whether the
        /// file exists. The extension is appended as given, so it must carry its leading dot: id
        /// "abc" gives "abc.jpeg" with no extension and "abc.png" with ".png". Both continuations
        /// may run off the UI thread, which works because OnPropertyChanged marshals to the main
        /// thread.
        /// </summary>
        private void InitImage(string imageId, string extension)
        {
            if (string.IsNullOrEmpty(imageId))
                return;

            _fileSystemService.GetChecklistImagePackFolder().ContinueWith(folderResult =>
            {
                var folder = folderResult.Result;

                var fileName = string.IsNullOrEmpty(extension) ?
                    imageId + ".jpeg"
                    : imageId + extension;

                // ImagePath is set before the existence check, so it holds a path even when the
                // file turns out to be missing.
                this.ImagePath = PortablePath.Combine(folder.Path, fileName);
                folder.CheckExistsAsync(this.ImagePath).ContinueWith(result =>
                {
                    // If the existence check faulted, reading Result throws. The error is logged,
                    // HasImage keeps its previous value, and Show still runs.
                    try
                    {
                        HasImage = result.Result == ExistenceCheckResult.FileExists;
                    }
                    catch
                    (Exception ex)
                    {
                        Logger.Error(ex.StackTrace);
                    }

                    Show();
                });
            });
        }

        #endregion

        #region Public Observable Members

        public string ImagePath { get; set; }

        /// <summary>
        /// 1 when HasImage is true, otherwise 2. This value has no notifying setter, so it reaches
        /// bindings only through Show.
        /// </summary>
        public int CaptionContainerRowSpan
        {
            get => HasImage ? 1 : 2;
        }

        #endregion

        #region Public API


        /// <summary>
        /// Routes through the IsDishTemp setter so the change is notified.
        /// </summary>
        public void TouchDTDelegate(bool isDT)
        {
            IsDishTemp = isDT;
        }

        /// <summary>
        /// Builds a new options object on each read. It is used only on the non-iOS path.
        /// PhotoSize.MaxWidthHeight with 1024 scales the photo so that its longer side is at most
        /// 1024 pixels.
        /// </summary>
        public StoreCameraMediaOptions DefaultMediaOptions
        {
            get
            {
                var options = new StoreCameraMediaOptions
                {
                    DefaultCamera = CameraDevice.Rear,
                    Directory = "Brirevan_Temp",
                    Name = NewFileName,
                    PhotoSize = PhotoSize.MaxWidthHeight,
                    MaxWidthHeight = 1024,
                    SaveToAlbum = _savePhotosToAlbum
                };
                return options;
            }

        }
        /// <summary>
        /// Takes a photo with the rear camera and stores its path in both PhotoPath and
        /// DataValue.AddPhotoId. iOS and other platforms use different camera libraries. If the
        /// user cancels, or capture is unsupported, the method returns quietly without calling
        /// Show. Both permission exception types lead to the same confirm dialog; any other
        /// exception is only logged.
        /// </summary>
        public async Task Add_Photo()
        {
            Logger.Info("Take photo clicked");
            try
            {

                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                {
                    // The method exits silently if capture is unsupported or camera permission is
                    // not granted.
                    if (!NativeMedia.MediaGallery.CheckCapturePhotoSupport())
                        return;

                    var status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();

                    if (status != Xamarin.Essentials.PermissionStatus.Granted)
                        return;

                    var mediaFile = await NativeMedia.MediaGallery.CapturePhotoAsync();

                    if (mediaFile == null)
                    {
                        Logger.Error("MediaPicker returned null object.");
                        return;
                    }

                    var checklistPhotoFolder = await _fileSystemService.GetChecklistPhotoFolder();
                    // The captured photo goes through the image service into the checklist photo
                    // folder, and the path it returns is what gets stored, not the capture's own
                    // location.
                    var newPath = await this._imageService.LoadPhotoAsync(mediaFile, checklistPhotoFolder.Path);

                    PhotoPath = newPath;
                    DataValue.AddPhotoId = newPath;
                }
                else
                {
                    if (!CrossMedia.Current.IsTakePhotoSupported || !CrossMedia.Current.IsCameraAvailable)
                    {
                        Logger.Info("Camera is not supported.");
                        return;
                    }

                    // ConfigureAwait(false) lets the rest of this path run off the UI thread. Show
                    // still works there because notifications are marshalled to the main thread.
                    await CrossMedia.Current.Initialize().ConfigureAwait(false);

                    var mediaFile = await CrossMedia.Current.TakePhotoAsync(DefaultMediaOptions).ConfigureAwait(false);

                    if (mediaFile == null)
                    {
                        Logger.Error("MediaFile encountered an issue...");
                        return;
                    }

                    // On this path the file stays where the media plugin saved it, under the
                    // options' Directory and Name.
                    PhotoPath = mediaFile.Path;
                    DataValue.AddPhotoId = mediaFile.Path;

                }

                Show();
            }
            catch (Xamarin.Essentials.PermissionException)
            {
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");

                bool doPermissionAlert = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton);

                if (doPermissionAlert)
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }
            catch (Plugin.Media.Abstractions.MediaPermissionException)
            {
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");

                bool doPermissionAlert = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", null, AppResources.Settings, AppResources.CancelButton);

                if (doPermissionAlert)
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
        /// Delegates synchronously to PromptForText, so the returned task is already complete.
        /// </summary>
        public async Task Add_Text()
        {

                PromptForText();
            
        }

        private void PromptForText()
        {
            Logger.Info("Prompting user for text...");

            // The prompt is prefilled only when the last saved text is not blank. Otherwise
            // CustomText keeps whatever it already holds.
            if(!string.IsNullOrWhiteSpace(_lastEntryCustomText))
            {
                Logger.Info("Pre-populating with text from last entry...");

                CustomText = _lastEntryCustomText;
            }

            PromptingForText = true;
            Show();
        }

        /// <summary>
        /// Re-raises change notifications for properties that are computed or set without
        /// notifying, such as PromptingForText, DisplayValue, UserInput, ImagePath and
        /// CaptionContainerRowSpan. Bindings then re-read them after Init, an image check, a photo,
        /// or a text prompt.
        /// </summary>
        public void Show()
        {
            OnPropertyChanged("PromptingForText");
            OnPropertyChanged("DisplayDescription");
            OnPropertyChanged("HtmlDescription");
            OnPropertyChanged("AnsweredOnText");
            OnPropertyChanged("DisplayValue");
            OnPropertyChanged("UserInput");
            OnPropertyChanged("HasPreviousValue");
            OnPropertyChanged("IsDishTemp");
            OnPropertyChanged("IsIOS");
            OnPropertyChanged("IsHTMLSupported");
            OnPropertyChanged("ImagePath");
            OnPropertyChanged("CaptionContainerRowSpan");
            OnPropertyChanged("CaptionVerticalOptions");
            OnPropertyChanged("IsBoolMatter");
            OnPropertyChanged("IsBoolAntiMatter");
        }

        public virtual string DisplayDescription
        {
            get
            {
                // A null or empty description falls back to the missing-description resource. A
                // whitespace-only description is trimmed to an empty string, and "  Fridge  "
                // becomes "Fridge".
                return !String.IsNullOrEmpty(ChecklistItem?.Description) ?
                                           ChecklistItem.Description.Trim()
                                           : AppResources.MissingDescriptionText;

            }
        }

        public HtmlLabel HtmlString
        {
            get
            {
                return _htmlString;
            }

            set
            {
                _htmlString = value;
                OnPropertyChanged("HtmlString");
            }
        }


        /// <summary>
        /// Shares _htmlString with HtmlString, but this setter notifies only "HtmlDescription",
        /// while the HtmlString setter notifies only "HtmlString".
        /// </summary>
        public virtual HtmlLabel HtmlDescription
        {
            get { return HtmlString; }

            set
            {
                _htmlString = value;
                OnPropertyChanged("HtmlDescription");
            }

        }

        public virtual string DisplayValue
        {
            get
            {
                // Null when there is no item or the item has no value.
                return ChecklistItem?.Value?.DisplayValue;
            }
        }

        public virtual string AnsweredOnText
        {
            get
            {
                // Empty when the item has no completion time. Otherwise the answered-on resource
                // is filled with the date and the time, each in its own resource format.
                return (ChecklistItem?.CompletedDateTime ?? null) != null ?
                    string.Format(AppResources.ChecklistItemAnsweredOn,
                                  ChecklistItem.CompletedDateTime?.ToString(AppResources.HumanDateFormat),
                                  ChecklistItem.CompletedDateTime?.ToString(AppResources.DefaultTimeFormat))
                    : string.Empty;
            }
        }

        public IAsyncCommand SaveCommand
        {
            get
            {
                // Each command is created on first access and cached. This view model is passed as
                // its IErrorHandler.
                return _saveCommand = _saveCommand ?? new AsyncCommand(Save, this);

            }
        }

        public IAsyncCommand SaveTextCommand
        {
            get
            {
                return _saveTextCommand = _saveTextCommand ?? new AsyncCommand(SaveText, this);
            }
        }

        public IAsyncCommand AddTextCommand
        {
            get
            {
                return _addTextCommand = _addTextCommand ?? new AsyncCommand(Add_Text, this);
            }
        }

        public IAsyncCommand AddPhotoCommand
        {
            get
            {
                return _addPhotoCommand = _addPhotoCommand ?? new AsyncCommand(Add_Photo, this);
            }
        }
        #endregion

        #region Protected API

        /// <summary>
        /// ChecklistItem must be set before InitImage and Show, because the display properties read
        /// it. A null item throws at the cast line. UserInput is cleared so no input carries over
        /// from a previous item.
        /// </summary>
        public virtual void Init(ChecklistItem item)
        {
            ChecklistItem = item;
            DataValue = ChecklistItem.Value as TValue;

            UserInput = string.Empty;

            IsIOS = true;
            IsHTMLSupported = false;

            InitImage(ChecklistItem.ImageId, ChecklistItem.ImageExtension);

            Show();
        }
        /// <summary>
        /// Closes the prompt, copies CustomText onto the value, and remembers it as the prefill for
        /// the next prompt on this instance.
        /// </summary>
        protected async Task SaveText()
        {
            PromptingForText = false;
            DataValue.AddTextBlob = CustomText;

            _lastEntryCustomText = this.CustomText;

            Show();
        }
        #endregion

        #region Notifications

        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Handlers run on the main thread even when this is called from the ContinueWith or
            // ConfigureAwait(false) continuations above. When no name is passed, CallerMemberName
            // supplies the calling member's name.
            App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }

        #endregion

        #region IErrorHandler
        public virtual void HandleError(Exception exception)
        {
            // Only logs the message. A null exception logs just the prefix.
            Logger.Error("Caught exception " + exception?.Message);
        }
        #endregion
    }
}
