/*
 * Collects the string keys that the alarm and notification code shares: intent action names for
 * the app's broadcast receivers and service, the system action for exact-alarm permission changes,
 * Intent extra keys grouped by feature, and three topic names. Sender and receiver must use the
 * same constant, since a key that differs by even one character reads as absent.
 */
namespace AlnoVio.Cross.Droid.Alarm
{
    public static class AlarmConstants
    {
        public const string IntentBroadcast = "com.rensaza.alnovio.AlarmBroadcastReceiver";
        public const string NotificationBroadcast = "com.rensaza.alnovio.NotificationBroadcastReceiver";
        public const string IntentService = "com.rensaza.alnovio.AlarmService";
        /// <summary>
        /// Android's own action, broadcast when the app's permission to schedule exact alarms is
        /// granted or revoked. Unlike the actions above, the platform defines it, not the app.
        /// </summary>
        public const string AlarmPermissionBroadcast = "android.app.action.SCHEDULE_EXACT_ALARM_PERMISSION_STATE_CHANGED";

        public const string ExtraListId = "list_id";
        public const string ExtraListName = "list_name";

        public const string ExtraTimedLogTaskId = "timed_log_task_id";
        public const string ExtraTimedLogName = "timed_log_name";
        public const string ExtraTimedLogProductType = "timed_log_product_type";

        public const string ExtraScheduledSyncId = "scheduled_sync_task_id";
        public const string ExtraScheduledLogSyncId = "scheduled_log_sync_task_id";

        public const string ExtraAlarmId = "alarm_id";
        public const string ExtraAlarmHour = "alarm_hour";
        public const string ExtraAlarmMinutes = "alarm_minutes";

        public const string ExtraAlertId = "alert_id";
        public const string ExtraBackgroundTaskId = "background_task_id";
        public const string ExtraBackgroundTaskTitle = "background_task_title";
        public const string ExtraBackgroundTaskBody = "background_task_body";
        public const string ExtraBackgroundTaskInviteCode = "background_invite_code";
        public const string ExtraBackgroundTaskAccountName = "background_account_name";
        public const string ExtraBackgroundTaskAuthToken = "background_auth_token";
        public const string ExtraBackgroundTaskRefreshToken = "background_refresh_token";

        public const string ExtraNotificationId = "notification_id";
        public const string ExtraNotificationTitle = "notification_title";
        public const string ExtraNotificationBody = "notification_body";
        public const string ExtraNotificationSnooze = "notification_snooze";
        public const string ExtraNotificationStart = "notification_start";
        public const string ExtraNotificationDelete = "notification_delete";
        public const string ExtraNotificationCancel = "notification_cancel";

        public const string ExtraNotificationIdInGroup = "notification_group_id";
        public const string ExtraNotificationTagInGroup = "notification_tag";

        public const string ExtraMessageId = "message_id";
        /// <summary>
        /// These two keys hold the same strings as ExtraNotificationTitle and
        /// ExtraNotificationBody. A message title or body put on an Intent therefore overwrites a
        /// notification title or body on that Intent, and either constant reads the same extra.
        /// </summary>
        public const string ExtraMessageTitle = "notification_title";
        public const string ExtraMessageBody = "notification_body";
        public const string ExtraMessageExternalId = "message_exteranl_id";

        public const string MessageTopic = "message";
        public const string AlertTopic = "alert";
        public const string RefreshCredentialsTopic = "refresh";
    }
}
