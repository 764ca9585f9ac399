using System;

namespace AlnoVio.Core.Services
{
    public static class ApiV3Routes
    {
        /// <summary>
        /// Example: id 42 gives "api/v3/messaging/messages/42/responses". Messages has no trailing
        /// slash, so the separator is added here.
        /// </summary>
        public static string BuildMessageResponseRoute(int id)
        {
            return $"{Messages}/{id}/responses";
        }

        /// <summary>
        /// Static fields initialise in textual order, so Base must stay above every route built
        /// from it. These are mutable fields: changing Base at runtime does not rebuild the routes
        /// already composed from it.
        /// </summary>
        public static string Base = "api/v3";

        #region Lists

        /// <summary>
        /// Trailing slashes differ between routes. Keep each one exactly as shown when joining ids
        /// or query strings.
        /// </summary>
        public static string Lists = $"{Base}/lists/";
        public static string ListCompletions = $"{Base}/lists_completions/";
        public static string Locations = $"{Base}/locations/";
        public static string Diagnostics = $"{Base}/diagnostics";
        public static string Responses = $"{Base}/responses/";

        #endregion

        #region Sensors

        public static string SensorResponses = $"{Base}/sensor_responses/";

        #endregion

        #region Session

        public static string Session = $"{Base}/session/";
        /// <summary>
        /// Session already ends in "/", so this yields "api/v3/session/token/" with no extra
        /// separator.
        /// </summary>
        public static string Token = $"{Session}token/";
        /// <summary>
        /// Refresh sits directly under Base, not under Session.
        /// </summary>
        public static string Refresh = $"{Base}/refresh/";

        #endregion

        #region Tablets

        public static string Tablets = $"{Base}/tablets/";
        public static string Logs = $"{Base}/tablet_logs/";
        public static string Version = $"{Base}/version/";
        public static string Status = $"{Base}/status/";

        #endregion

        #region Images

        /// <summary>
        /// This path does not use the "api/v3" prefix.
        /// </summary>
        public static string ImageUpload = $"api/file/";

        #endregion

        #region Timed Logs

        public static string TimedLogs = $"{Base}/timed_temperature_logs";
        public static string TimedLogResponses = $"{Base}/log_task_responses";

        #endregion

        #region Notifications

        public static string UploadNotificationToken = $"{Base}/messaging_registration";

        #endregion

        #region Corrective Actions

        /// <summary>
        /// Example: "api/v3/lists/responses/", which nests under the lists path rather than
        /// Responses.
        /// </summary>
        public static string DefaultCorrectivePath = $"{Base}/lists/responses/";

        #endregion

        #region Scheduling

        public static string Tasks = $"{Base}/tasks";
        public static string TaskResponses = $"{Base}/task_responses";

        #endregion

        #region Messages

        public static string Messages = $"{Base}/messaging/messages";

        #endregion

        #region Graded Assessments

        /// <summary>
        /// Path prefix for graded assessment APIs
        /// </summary>
        public static string AssessmentBase = $"api/mobile";

        /// <summary>
        /// Subdomain where graded assessment files are being hosted
        /// </summary>
        public static string AssessmentStaticServer = $"at-staging";

        /// <summary>
        /// Path to download graded assessment descriptor files
        /// </summary>
        public static string AssessmentRevisions = $"{AssessmentBase}/assessment-revisions";

        /// <summary>
        /// Path to download actual graded assessment content (images, video, etc)
        /// </summary>
        public static string AssessmentContent = $"{AssessmentBase}/assessment-content";

        /// <summary>
        /// Path to download graded assessment assignements
        /// </summary>
        public static string AssessmentAssignments = $"{AssessmentBase}/assignment";

        /// <summary>
        /// Path to download graded assessment location status
        /// </summary>
        public static string AssessmentLocationStatus = $"{AssessmentBase}/store-status";

        /// <summary>
        /// Path to download graded assessment alias dictionary
        /// </summary>
        public static string AssessmentAliasDictionary = $"{AssessmentBase}/aliases";

        /// <summary>
        /// Path to upload photo data for existing assessment
        /// </summary>
        public static string AssessmentDelayedPhotoUpload = $"{AssessmentBase}/photo/update";

        /// <summary>
        /// Path to save the results of a graded assessment back to the server
        /// </summary>
        public static string AssessmentComplete = $"{AssessmentBase}/completed-assessment";

        /// <summary>
        /// All mobile object generation create full server urls for pictures and other content.
        /// Assessments currently don't know to strip this full server url before using it.
        /// </summary>
        public static string AssessmentServerObjectFailure = "www.sample-vendor.example/";
        #endregion

        #region Notification Management

        /// <summary>
        /// No trailing slash.
        /// </summary>
        public static string ResendSchedule = $"{Base}/resend_schedule";

        #endregion

        #region One Time Device Registration

        public static string OneTimeCodeDomain = "mobile-registration";
        public static string RensazaMid = "sample-vendor.example";
        public static string RegisterDevice = "register-device";
        /// <summary>
        /// This has no scheme and is composed separately from OneTimeCodeFullUrl. Changing one part
        /// here does not update the full URL below.
        /// </summary>
        public static string OneTimeCodeUrl = $"{OneTimeCodeDomain}.{RensazaMid}/{RegisterDevice}";
        /// <summary>
        /// This literal repeats the host and path that OneTimeCodeUrl composes, so both must be
        /// edited together.
        /// </summary>
        public static string OneTimeCodeFullUrl = "https://mobile-registration.sample-vendor.example/register-device";
        #endregion
    }
}
