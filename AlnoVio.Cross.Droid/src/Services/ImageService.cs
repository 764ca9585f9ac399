using System;
using System.IO;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Logging;
using NativeMedia;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlnoVio.Cross.Droid.Services
{
    /// <summary>
    /// Stores and shows the photos the app takes. A photo stored from a pick is capped at
    /// MaxWidthHeight pixels on its longer side, as the Plugin.Media captures are.
    /// </summary>
    public class ImageService : IImageService
    {
        private const int MaxWidthHeight = 1024;
        private const int Quality = 100;

        /// <summary>
        /// Copies the photo into the folder under its own file name; returns the new path, or null
        /// when it could not be stored.
        /// </summary>
        public async Task<string> LoadPhotoAsync(FileResult photo, string filePath)
        {
            try
            {
                using (var stream = await photo.OpenReadAsync())
                {
                    return await StorePhoto(stream, filePath, Path.GetFileName(photo.FullPath));
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ImageService: unable to store photo {photo?.FullPath}: {ex}");
                return null;
            }
        }

        public async Task<string> LoadPhotoAsync(IMediaFile photo, string filePath)
        {
            try
            {
                using (var stream = await photo.OpenReadAsync())
                {
                    return await StorePhoto(stream, filePath, photo.NameWithoutExtension + "." + photo.Extension);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ImageService: unable to store photo {photo?.NameWithoutExtension}: {ex}");
                return null;
            }
        }

        public async Task<Stream> LoadPhotoFromFile(string filePath)
        {
            return new MemoryStream(await File.ReadAllBytesAsync(filePath));
        }

        /// <summary>
        /// Scales the image down so that its longer side is at most MaxWidthHeight; a smaller image
        /// comes back unchanged.
        /// </summary>
        public async Task<Stream> ResizeImage(Stream stream)
        {
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            var imageData = buffer.ToArray();

            using (var bitmap = SKBitmap.Decode(imageData))
            {
                var longerSide = Math.Max(bitmap.Width, bitmap.Height);
                if (longerSide <= MaxWidthHeight)
                {
                    return new MemoryStream(imageData);
                }

                var scale = (double)MaxWidthHeight / longerSide;
                return new MemoryStream(Resize(bitmap, FormatOf(imageData), bitmap.Width * scale, bitmap.Height * scale));
            }
        }

        public Task<byte[]> ResizeImage(byte[] imageData, double width, double height)
        {
            using (var bitmap = SKBitmap.Decode(imageData))
            {
                return Task.FromResult(Resize(bitmap, FormatOf(imageData), width, height));
            }
        }

        public async Task<ImageSource> BuildImageSource(FileResult photo)
        {
            using (var stream = await photo.OpenReadAsync())
            {
                return await BuildImageSource(stream);
            }
        }

        public async Task<ImageSource> BuildImageSource(IMediaFile photo)
        {
            using (var stream = await photo.OpenReadAsync())
            {
                return await BuildImageSource(stream);
            }
        }

        /// <summary>
        /// A web address is loaded from there; anything else is a local file path.
        /// </summary>
        public Task<ImageSource> BuildImageSource(string imageUri)
        {
            if (Uri.TryCreate(imageUri, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return Task.FromResult<ImageSource>(ImageSource.FromUri(uri));
            }

            return Task.FromResult<ImageSource>(ImageSource.FromFile(imageUri));
        }

        private async Task<string> StorePhoto(Stream photo, string folderPath, string fileName)
        {
            Directory.CreateDirectory(folderPath);
            var path = Path.Combine(folderPath, fileName);
            using (var resized = await ResizeImage(photo))
            using (var file = File.Create(path))
            {
                await resized.CopyToAsync(file);
            }

            return path;
        }

        private static async Task<ImageSource> BuildImageSource(Stream stream)
        {
            // The bytes are kept, so the source can be read each time the image is drawn.
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            var imageData = buffer.ToArray();
            return ImageSource.FromStream(() => new MemoryStream(imageData));
        }

        private static SKEncodedImageFormat FormatOf(byte[] imageData)
        {
            using (var codec = SKCodec.Create(new MemoryStream(imageData)))
            {
                return codec.EncodedFormat == SKEncodedImageFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
            }
        }

        private static byte[] Resize(SKBitmap bitmap, SKEncodedImageFormat format, double width, double height)
        {
            var info = new SKImageInfo(Math.Max(1, (int)Math.Round(width)), Math.Max(1, (int)Math.Round(height)));
            using (var resized = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear)))
            using (var image = SKImage.FromBitmap(resized))
            using (var data = image.Encode(format, Quality))
            {
                return data.ToArray();
            }
        }
    }
}
