/*
 * Lets the user take a photo for a checklist entry and saves the resulting file path through the
 * view model. On iOS the photo comes from the media gallery and the image service, and on other
 * platforms from the media plugin. Both paths set PhotoPath and then call Show. The save command
 * runs only when the entry is valid, while N/A stores a marker string and saves at once.
 */
using System;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Resources;
using AlnoVio.Cross.ViewModels;
using Xamarin.Forms;
using System.Threading.Tasks;
using AlnoVio.Logging;
using Acr.UserDialogs;
using Plugin.Media;
using Plugin.Media.Abstractions;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using Plugin.Permissions;
using NativeMedia;
using PCLStorage;
using Xamarin.Essentials;

namespace AlnoVio.Cross.Controls
{
	public partial class DataEntryPhoto : BaseDataEntry<DataEntryPhotoViewModel>
	{
		/// <summary>
		/// Read from settings on each access, and false when the key is absent.
		/// </summary>
		private bool _savePhotosToAlbum => ServiceLocator.Current.Settings.GetBool("SavePhotosToDevice", false);

		/// <summary>
		/// Both services are resolved when the control is constructed, so they must be registered
		/// with the service locator before any instance is built.
		/// </summary>
		public IImageService _imageService = ServiceLocator.Current.Resolve<IImageService>();
		public IFileSystemService _fileSystemService = ServiceLocator.Current.Resolve<IFileSystemService>();

		public DataEntryPhoto()
		{
			
			InitializeComponent();
			// Initialisation starts without being awaited so the constructor returns at once; the
			// non-iOS capture path initialises again before use.
			CrossMedia.Current.Initialize().ContinueWith(t =>
			{
				Exception e = null;
				if (t.Status == TaskStatus.RanToCompletion && t.Exception == null)
					return;
				else
				{
					if (t.Exception != null) e = t.Exception;
				}        
			});
		
		}


        /// <summary>
        /// An async void event handler, so every failure is caught here because none can reach a
        /// caller.
        /// </summary>
        async void TakePhoto_Clicked(object sender, EventArgs e)
		{
			Logger.Info("Take photo clicked");
			try
			{
                if (Device.RuntimePlatform == Device.iOS)
                {

					if (!MediaGallery.CheckCapturePhotoSupport())
					{
						return;
					}

                    // Any status other than Granted ends the handler with nothing shown.
                    var permission = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();

                    if (permission == Xamarin.Essentials.PermissionStatus.Granted)
					{
                        var mediaFile = await MediaGallery.CapturePhotoAsync();

						if (mediaFile == null)
						{
							Logger.Error("MediaPicker returned null object.");
							return;
						}

						var folder = await _fileSystemService.GetChecklistPhotoFolder();
                        // The image service receives the captured media and the checklist photo
                        // folder, and the path it returns becomes the entry's photo.
                        ViewModel.PhotoPath = await _imageService.LoadPhotoAsync(mediaFile, folder.Path);
                    }
                    else
                    {
                        return;
                    }

                }
                else {

                    if (!CrossMedia.Current.IsTakePhotoSupported || !CrossMedia.Current.IsCameraAvailable)
                    {
                        Logger.Info("Camera is not supported.");
                        return;
                    }

                    await CrossMedia.Current.Initialize().ConfigureAwait(true);

                    MediaFile mediaFile = await CrossMedia.Current.TakePhotoAsync(ViewModel.DefaultMediaOptions).ConfigureAwait(true);

                    if (mediaFile == null)
                    {
                        Logger.Error("MediaFile encountered an issue...");
                        return;
                    }
                    // The plugin's own file path is kept, with capture options taken from the view
                    // model.
                    ViewModel.PhotoPath = mediaFile.Path;
                }

                // Reached only after a path was set, since every failed step returns early.
                ViewModel.Show(ViewModel.PhotoPath);

            }
			catch (Xamarin.Essentials.PermissionException)
			{
				Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
				// Only this permission error asks the user first; the plugin's
				// MediaPermissionException below opens settings directly.
				if (await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission."
																		, null,  AppResources.Settings, AppResources.CancelButton))
				{
					CrossPermissions.Current.OpenAppSettings();
				}
			}
			catch (MediaPermissionException) 
			{
				Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
				CrossPermissions.Current.OpenAppSettings();
			}
			catch (Exception ex)
			{
				Logger.Error("Error using camera: " + ex.Message);
			}

		}

		private void Na_Clicked(object sender, EventArgs e)
		{
			Logger.Info("N/A clicked");
			// A marker string in place of a file path records N/A, and saving here skips the
			// IsValid check used by SavePhoto_Clicked.
			ViewModel.PhotoPath = "USERSELECTEDNA";
			ViewModel.SaveCommand.Execute(null);
		}

		private void SavePhoto_Clicked(object sender, EventArgs e)
		{
			Logger.Info("Save photo clicked");
			// An invalid entry is ignored without any message.
			if (!ViewModel.IsValid) return;
			ViewModel.SaveCommand.Execute(null);
		}



	}
}
