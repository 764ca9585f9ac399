// Stand-in for the NativeMedia package (Xamarin.MediaGallery): a capture opens the device camera stand-in
// (AlnoVio.Stubs.DeviceCamera) and returns the photo it writes into the app's cache folder.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Stubs;

namespace NativeMedia
{
    public interface IMediaFile : IDisposable
    {
        string NameWithoutExtension { get; }
        string Extension { get; }
        Task<Stream> OpenReadAsync();
    }

    public static class MediaGallery
    {
        public static bool CheckCapturePhotoSupport() => true;

        /// <summary>Returns the photo taken, or null when the person backs out of the camera.</summary>
        public static async Task<IMediaFile> CapturePhotoAsync(CancellationToken token = default(CancellationToken))
        {
            var path = Path.Combine(AppDataFolder.Path, "cache", Guid.NewGuid().ToString("N") + ".jpg");
            var taken = await DeviceCamera.CaptureAsync(path, token).ConfigureAwait(false);
            return taken == null ? null : new MediaFile(taken);
        }

        private sealed class MediaFile : IMediaFile
        {
            private readonly string _path;

            public MediaFile(string path)
            {
                _path = path;
            }

            public string NameWithoutExtension => Path.GetFileNameWithoutExtension(_path);
            public string Extension => Path.GetExtension(_path).TrimStart('.');

            public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(_path));

            public void Dispose()
            {
            }
        }
    }
}
