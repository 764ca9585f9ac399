// Device stand-in for the tablet's camera, behind Plugin.Media and NativeMedia: a capture waits until the
// person at the device program takes the photo (TakePhoto) or backs out (Cancel); the photo is a blank
// placeholder picture written where the app asked.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoVio.Stubs
{
    public sealed class CameraRequest
    {
        internal CameraRequest(string path)
        {
            Path = path;
        }

        /// <summary>Where the photo will be written.</summary>
        public string Path { get; }

        internal TaskCompletionSource<bool> Answer { get; } =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public static class DeviceCamera
    {
        private static CameraRequest _pending;

        /// <summary>The open camera, or null.</summary>
        public static CameraRequest Pending => _pending;

        /// <summary>Raised when the camera opens or closes.</summary>
        public static event Action Changed;

        /// <summary>Takes the photo; false when no camera is open.</summary>
        public static bool TakePhoto() => Close(true);

        /// <summary>Backs out of the camera; the app gets no photo.</summary>
        public static bool Cancel() => Close(false);

        /// <summary>Opens the camera and returns the photo's path once taken, or null when cancelled.</summary>
        internal static async Task<string> CaptureAsync(string path, CancellationToken token)
        {
            var request = new CameraRequest(path);
            Interlocked.Exchange(ref _pending, request)?.Answer.TrySetResult(false);
            Changed?.Invoke();
            try
            {
                using (token.Register(() => request.Answer.TrySetCanceled()))
                {
                    return await request.Answer.Task.ConfigureAwait(false) ? path : null;
                }
            }
            finally
            {
                if (Interlocked.CompareExchange(ref _pending, null, request) == request)
                {
                    Changed?.Invoke();
                }
            }
        }

        private static bool Close(bool taken)
        {
            var request = Interlocked.Exchange(ref _pending, null);
            if (request == null)
            {
                return false;
            }
            if (taken)
            {
                Pictures.WritePlaceholder(request.Path);
            }
            Changed?.Invoke();
            return request.Answer.TrySetResult(taken);
        }
    }
}
