/*
 * Declares image handling. It loads photos from Xamarin.Essentials FileResult or NativeMedia
 * IMediaFile into a path string, resizes either a stream or a byte array to a given width and
 * height, and builds Xamarin.Forms ImageSource values from a file result, a media file or a URI
 * string.
 */
using System.IO;
using System.Threading.Tasks;
using NativeMedia;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlnoVio.Core.Contracts.Services
{
    public interface IImageService
    {
        Task<string> LoadPhotoAsync(FileResult photo, string filePath);
        Task<string> LoadPhotoAsync(IMediaFile photo, string filePath);
        Task<Stream> LoadPhotoFromFile(string filePath);
        Task<Stream> ResizeImage(Stream stream);
        Task<byte[]> ResizeImage(byte[] imageData, double width, double height);
        Task<ImageSource> BuildImageSource(FileResult photo);
        Task<ImageSource> BuildImageSource(IMediaFile photo);
        Task<ImageSource> BuildImageSource(string imageUri);
    }
}
