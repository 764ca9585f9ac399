// Stand-in for the Xam.Plugin.Media package: TakePhotoAsync opens the device camera stand-in
// (AlnoVio.Stubs.DeviceCamera), which writes the photo where Android's plug-in would: the app's Pictures
// folder, under the options' Directory and Name, with _1, _2… added when the name is taken.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Stubs;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default(CancellationToken));
    }

    public enum CameraDevice
    {
        Rear,
        Front
    }

    public enum PhotoSize
    {
        Small,
        Medium,
        Large,
        Full,
        Custom,
        MaxWidthHeight
    }

    public class StoreMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class StoreCameraMediaOptions : StoreMediaOptions
    {
        public CameraDevice DefaultCamera { get; set; }
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        public int? MaxWidthHeight { get; set; }
        public bool SaveToAlbum { get; set; }
    }

    public sealed class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class MediaPermissionException : Exception
    {
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new DeviceMedia();

        private sealed class DeviceMedia : IMedia
        {
            public Task<bool> Initialize() => Task.FromResult(true);

            /// <summary>
            /// Fixed true here; the package reports false when the device has no camera.
            /// </summary>
            public bool IsCameraAvailable => true;

            public bool IsTakePhotoSupported => true;

            /// <summary>Returns the photo taken, or null when the person backs out of the camera.</summary>
            public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default(CancellationToken))
            {
                // PhotoSize, MaxWidthHeight, DefaultCamera and SaveToAlbum are ignored and no
                // permission is checked; the package resizes, picks the camera, can save to the
                // album and throws MediaPermissionException when denied.
                var folder = Path.Combine(AppDataFolder.Path, "Pictures", options.Directory ?? string.Empty);
                var name = string.IsNullOrEmpty(options.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
                var path = Path.Combine(folder, name);
                for (var n = 1; File.Exists(path); n++)
                {
                    path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "_" + n + Path.GetExtension(name));
                }
                var taken = await DeviceCamera.CaptureAsync(path, token).ConfigureAwait(false);
                return taken == null ? null : new MediaFile(taken);
            }
        }
    }
}
