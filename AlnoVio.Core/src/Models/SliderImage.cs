/*
 * An image shown in a slider, with converters to the three stored image kinds. Each converter
 * builds a new row with ImageUrl as its local path and its state flags set to false. Keys, ids and
 * dates on the new row are left unset.
 */
using AlnoVio.Core.Data;
using AlnoVio.Core.Resources;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace AlnoVio.Core.Models
{
   public class SliderImage
    {
        public string ImageUrl { get; set; }

        public bool IsResponseImage { get; set; }

        public bool IsUploaded { get; set; }

        public string S3Key { get; set; }

        public ImageSource RawImage { get; set; }

        /// <summary>
        /// The result ends with IsUploaded, IsDelete, IsUpdate and IsDownloaded all false. S3Key
        /// and RawImage are not carried over.
        /// </summary>
        public  CorrectiveImage ToCorrectiveImage()
        {
            var image = new CorrectiveImage();
            image.LocalImagePath = ImageUrl;
            image.IsUploaded = IsUploaded;
            image.IsDelete = false;
            image.IsUpdate = false;
            image.IsDownloaded = false;
            image.IsUploaded = false;
            return image;
        }

        public TaskImage ToTaskImage()
        {
            return ToTaskImage(ImageUrl);
        }

        /// <summary>
        /// Being static, this lets callers build a TaskImage straight from a path, without a
        /// SliderImage. IsTaskEntry starts false.
        /// </summary>
        public static TaskImage ToTaskImage(string imageUrl)
        {
            return new TaskImage()
            {
                LocalImagePath = imageUrl,
                IsDelete = false,
                IsUpdate = false,
                IsDownloaded = false,
                IsUploaded = false,
                IsTaskEntry = false
            };
        }

        /// <summary>
        /// The result has IsTaskResponseEntry false and leaves FileName, S3Key and its link ids
        /// unset.
        /// </summary>
        public TaskResponseImage ToTaskResponseImage()
        {
            return new TaskResponseImage()
            {
                LocalImagePath = ImageUrl,
                IsDelete = false,
                IsUpdate = false,
                IsDownloaded = false,
                IsUploaded = false,
                IsTaskResponseEntry = false
            };
        }
    }
}
