using System;
using System.IO;
using System.Threading.Tasks;
using AlnoVio.Cross.ViewModels;
using AlnoVio.Logging;
using Xamarin.Forms;
using SignaturePad.Forms;
using AlnoVio.Core.Services;
using AlnoVio.Cross.Services;

namespace AlnoVio.Cross.Controls
{
    /// <summary>
    /// DataEntry control for capturing signatures. Users can either sign a line on-screen or click N/A.
    /// </summary>
    public partial class DataEntrySignature : BaseDataEntry<DataEntrySignatureViewModel>
    {
        private IFileSystemService fileSystemService;
        private bool _savePhotosToAlbum => ServiceLocator.Current.Settings.GetBool("SavePhotosToDevice", false);
        public DataEntrySignature()
        {
            InitializeComponent();

            fileSystemService = ServiceLocator.Current.Resolve<IFileSystemService>();
        }

        /// <summary>
        /// Click handler for "N/A" button - saves a special file path that the back end will recognize as "N/A" status.
        /// </summary>
        private void Na_Clicked(object sender, EventArgs e)
        {
            Logger.Info("N/A clicked");
            // Both paths get the same marker string, so whichever field the back end reads shows
            // N/A status rather than a file path.
            ViewModel.PhotoPath = ViewModel.SignaturePath = "USERSELECTEDNA";
            ViewModel.SaveCommand.Execute(null);
        }

        /// <summary>
        /// Click handler for "Save" button
        /// Saves the signature to device storage and saves its path to the viewModel for eventual upload to the back end.
        /// </summary>
        private async void SaveSignature_Clicked(object sender, EventArgs e)
        {
            Logger.Info("Save signature clicked");
            // ConfigureAwait(true) keeps the continuations on the UI thread, which the ViewModel
            // updates and SaveCommand below rely on.
            Stream signatureImage = await SignaturePad.GetImageStreamAsync(SignatureImageFormat.Png).ConfigureAwait(true);
            var folder = await fileSystemService.GetChecklistPhotoFolder().ConfigureAwait(true);
            string localFilePath = Path.Combine(folder.Path, ViewModel.NewFileName);

            // FileMode.Create overwrites any existing file of the same name rather than failing.
            using (var localStream = new FileStream(localFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                try
                {
                    signatureImage.CopyTo(localStream);
                }
                catch (Exception exception)
                {
                    Logger.Info("Signature File could not be saved: " + exception.Message);
                    // Returning here skips both the path assignment and SaveCommand, so a failed
                    // copy leaves the previous SignaturePath in place and nothing is saved.
                    return;
                }

                // Set only after the copy succeeds, so the path never points at a file that was
                // not written.
                ViewModel.SignaturePath = localFilePath;
            }

            ViewModel.SaveCommand.Execute(null);
        }
    }
}
