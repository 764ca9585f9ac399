// Stand-in for Xamarin.Essentials Permissions: a status per Android permission, Denied until granted. A
// request asks the person at the device program (a DeviceDialogs "permission" dialog: Allow / Deny), as
// Android's system prompt would; SetStatus records a grant made elsewhere (Android's own request, tests).
using System.Collections.Concurrent;
using System.Threading.Tasks;
using AlnoVio.Stubs;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Statuses sit in one process-wide dictionary keyed by Android permission string, so a grant
    /// lasts for later checks. RequestAsync asks only while the status is not Granted, and any
    /// answer but Allow stores Denied.
    /// </summary>
    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Disabled,
        Granted,
        Restricted
    }

    public static class Permissions
    {
        private static readonly ConcurrentDictionary<string, PermissionStatus> Statuses = new ConcurrentDictionary<string, PermissionStatus>();

        public abstract class BasePermission
        {
            protected internal abstract string AndroidPermission { get; }
        }

        public class Camera : BasePermission
        {
            protected internal override string AndroidPermission => "android.permission.CAMERA";
        }

        public static void SetStatus(string androidPermission, PermissionStatus status) => Statuses[androidPermission] = status;

        public static PermissionStatus GetStatus(string androidPermission) =>
            Statuses.TryGetValue(androidPermission, out var status) ? status : PermissionStatus.Denied;

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(GetStatus(new TPermission().AndroidPermission));

        public static async Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            var permission = new TPermission().AndroidPermission;
            if (GetStatus(permission) != PermissionStatus.Granted)
            {
                var dialog = new DeviceDialog("permission", null, "Allow the app " + permission + "?", "Allow", "Deny");
                var answer = await DeviceDialogs.ShowAsync(dialog).ConfigureAwait(false);
                SetStatus(permission, answer.Button == dialog.OkText ? PermissionStatus.Granted : PermissionStatus.Denied);
            }
            return GetStatus(permission);
        }
    }

    public class PermissionException : System.UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }
}
