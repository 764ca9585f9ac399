using System;
using System.Threading.Tasks;
using AlnoVio.Core.Models.PushNotification;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Schedules local notifications and routes messages to subscribers by topic.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// schedulable is a task or checklist. If date is null the implementation picks the time.
        /// </summary>
        void Schedule(ISchedulable schedulable, // task or checklist
            DateTime? date = null);

        void ScheduleSync(
            DateTime scheduledTime);

        /// <summary>
        ///     Schedules the log push notification.
        ///     Normally, it wouldn't make sense to schedule notifications
        ///     for internal functions.  But with background limitations and
        ///     having to meet the requirenments set the APIs we have to work
        ///     with, we may have to make changes to the process of offloading
        ///     logs.
        /// </summary>
        void ScheduleLogPush(
            DateTime scheduledTime);

        /// <summary>
        /// Pass the same time that was given to ScheduleSync, so the matching notification can be
        /// found.
        /// </summary>
        void CancelSync(
            DateTime scheduledTime);


        /// <summary>
        /// Pass the same time that was given to ScheduleLogPush.
        /// </summary>
        void CancelLogPush(
            DateTime scheduledTime);

        void Cancel(ISchedulable schedulable);

        /// <summary>
        ///     Cancels all pending notifications
        /// </summary>
        void CancelAll();

        void ScheduleCredentialUpdate(Message systemNotification, DateTime? toSchedule = null);

        void LogAllPending();
        void ListObservers();

        #region Pubsub

        /// <exception cref="ArgumentNullException">observerId is null</exception>
        /// <returns>observerId as provided</returns>
        string Subscribe(IObserver<Message> observer, string topic, string observerId);

        /// <summary>
        /// Removes every observer on the topic; the overload below removes only one observer.
        /// </summary>
        void Unsubscribe(string topic);

        void Unsubscribe(string topic, string observerId);

        void SendNotification(Message message);

        void ScheduleMessage(Message message, DateTime? toSchedule = null);

        void ScheduleNotification(Message message, DateTime? toSchedule = null);

        /// <summary>
        /// Returns an int result from scheduling the alert.
        /// </summary>
        Task<int> ScheduleSensorAlert(Message message, DateTime? toSchedule = null);

        void ShowNotification(Message message);
        /// <summary>
        /// With force true the channels are created again even if they exist.
        /// </summary>
        void CreateNotificationChannels(bool force = false);

        /// <summary>
        ///     For testing to identify if transition to android notification channels happened correctly.
        /// </summary>
        bool IsUsingNotificationChannels();

        /// <summary>
        ///     Allows the user to change any camera permissions in the app's settings.
        /// </summary>
        void OpenAppSettingsCamera();
        #endregion
    }
}
