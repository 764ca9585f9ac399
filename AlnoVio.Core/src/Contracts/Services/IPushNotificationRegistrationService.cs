/*
 * Declares push registration: initialize, subscribe or unsubscribe topic names, and read the
 * platform FCM token.
 */
namespace AlnoVio.Core.Contracts.Services
{
    public interface IPushNotificationRegistrationService
    {
        void Initialize();
        void SubscribeToTopic(string topic);
        void UnsubscribeToTopic(string topic);
        string GetPlatformSpecificFCMToken();
    }
}
