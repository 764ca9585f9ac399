/*
 * Handles a photo checklist entry. Init copies any existing photo path from the item and records
 * whether a photo exists. Show then re-raises the path and taken state for the view. Validity
 * depends only on a non-empty PhotoPath. Save wraps the path and the user's custom text in a new
 * PhotoChecklistValue for the wizard; permission failures prompt the user to open the app
 * settings, and other exceptions are logged and not rethrown.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AlnoVio.Core.Models;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;
using AlnoVio.Logging;
using Plugin.Media;
using Xamarin.Essentials;
using Microsoft.IdentityModel.Tokens;
using Plugin.Media.Abstractions;
using Plugin.Permissions;

namespace AlnoVio.Cross.ViewModels
{
	public class DataEntryPhotoViewModel : DataEntryViewModel<PhotoChecklistValue>
    {
        bool CanTakePhoto
        {
            // A photo can be taken only when a camera is present and the media plugin supports
            // capture.
            get { return CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported; }
        }


		bool _photoTaken;




        public DataEntryPhotoViewModel(ITimeService timeService, IFileSystemService fileSystemService)
        {        

			_timeService = timeService;
            _fileSystemService = fileSystemService;
        }

      
		public override void Init(ChecklistItem item)
		{
			base.Init(item);
			PhotoPath = ChecklistItem.PhotoPath;
			PhotoTaken = !PhotoPath.IsNullOrEmpty();
			Show(PhotoPath);

		}

		/// <summary>
		/// The setter raises no notification, so Show raises it explicitly after changing the
		/// value.
		/// </summary>
		public bool PhotoTaken
		{
			get
			{
				return _photoTaken;
			}
			set
			{
				_photoTaken = value;
			}
		}


		public void Show(string path)
		{
			// The argument replaces PhotoPath only when PhotoPath is already non-empty; when it is
			// empty the argument is ignored and PhotoTaken stays false.
			if (!string.IsNullOrEmpty(PhotoPath))
			{
				PhotoPath = path;
			}

			PhotoTaken = !PhotoPath.IsNullOrEmpty();
			OnPropertyChanged(nameof(PhotoPath));
			OnPropertyChanged(nameof(PhotoTaken));
			Show();
		}


		public override bool IsValid
		{
			get
			{
                var _pathIsValid = !string.IsNullOrEmpty(PhotoPath);
                return _pathIsValid;
			}
		}

        protected override async Task Save()
		{
            Logger.Info("Saving photo...");


            try
			{
                // A new value object replaces DataValue on each save, and the second argument is
                // passed as null.
                DataValue = new PhotoChecklistValue(PhotoPath, null);
                Logger.Info("Saving customText: " + CustomText);
                DataValue.AddTextBlob = CustomText;
                await Wizard.Save(DataValue);
            }catch(PermissionException ex){
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
                bool answer = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", okText:AppResources.Settings, cancelText:AppResources.CancelButton);
                if(answer){
                    CrossPermissions.Current.OpenAppSettings();
                }

            }catch(MediaPermissionException ex){
                Logger.Error("Error getting permissions to use camera. Alerting user to fix in settings...");
                bool answer = await UserDialogs.Instance.ConfirmAsync("We need permission to use your camera. Please go to settings to grant permission.", okText: AppResources.Settings, cancelText: AppResources.CancelButton);
                if (answer)
                {
                    CrossPermissions.Current.OpenAppSettings();
                }
            }catch(Exception ex){
                Logger.Error("Error using camera: " + ex.Message);
            }
	
		}
    }
}
