/*
 * Collects relative REST route strings as constants, grouped by login, fetch, hash check, post,
 * upload and notification.
 */
namespace AlnoVio.Core.Services
{
    public static class ApiV2Routes
    {
        /// <summary>
        /// Every route from GetChecklists through SaveTimedLogs repeats this prefix as literal
        /// text, so changing it here does not change them.
        /// </summary>
        public const string RestApiBase = "/api/v2/rest";
        
        // Login
        public const string CheckDevice = "/mobileapp/check_device";

        // Get
        public const string GetChecklists = "/api/v2/rest/site_List";
        public const string GetCustomerInfo = "/api/v2/rest/site_CustomerInfo";
        public const string GetTimedLogs = "/api/v2/rest/site_timed_logs";

        // Hash Checks
        public const string CheckListHash = "/api/v2/rest/site_check_List";
        public const string CheckCustomerInfoHash = "/api/v2/rest/site_check_CustomerInfo";
        public const string CheckTimedLogHash = "/api/v2/rest/site_check_timed_logs";
        public const string CheckImagePack = "/api/v2/rest/image_pack";

        // Post
        public const string SaveChecklistItems = "/api/v2/rest/center_ListData";
        public const string SaveDeviceDiagnostics = "/api/v2/rest/center_DeviceStatus";
        public const string SaveDeviceLogs = "/api/v2/rest/center_DeviceLog";
        public const string SaveTimedLogs = "/api/v2/rest/center_timed_logs";

        // File Upload
        public const string UploadMediaFile = "/api/v2/pic_vid";

        // Notifications
        public const string UploadNotificationToken = "/api/v2/messaging_registration";

    }
}
