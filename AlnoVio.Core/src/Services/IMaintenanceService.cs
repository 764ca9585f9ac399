using System.Threading.Tasks;
using AlnoVio.Core.Services.Responses;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Pushes, pulls and purges all app data and manages notification scheduling.
    /// </summary>
    public interface IMaintenanceService
    {
        Task<bool> PushLogs();

        Task ClearAllAccountData();

        Task PushData();

        /// <summary>
        /// If orgStringId is null the push is not limited to one organization.
        /// </summary>
        Task PushAssessmentData(string orgStringId = null);

        Task PushChecklistDataAndLogs();

        Task PurgeData();

        Task PullData(bool force = false);

        Task PullAssessmentData(bool force = false);

        /// <summary>
        /// Takes the notification service as a parameter so it can be called from background code.
        /// </summary>
        void ScheduleNotificationsFromBackground(INotificationService notificationService, bool workerAtomic = false);

        /// <summary>
        ///     Schedules notifications.
        ///     This must happen after data has been pulled successfully
        ///     or users may not see anything in the app after the
        ///     notification popup.
        /// </summary>
        void ScheduleNotifications(bool workerAtomic = false);

        /// <summary>
        /// Overload with no workerAtomic argument; the same ordering rule applies: run it only
        /// after a successful pull.
        /// </summary>
        void ScheduleNotifications();

        void CancelNotificationsFromBackground(INotificationService notificationService);

        void CancelNotifications();

        void ScheduleSync();

        /// <summary>
        /// Stops work that is still pending.
        /// </summary>
        void CancelPendingActivities();

        void DisplayServiceStatus();
    }
}
