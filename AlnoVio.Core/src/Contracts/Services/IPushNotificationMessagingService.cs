/*
 * Declares how an incoming push Message is processed, and how it is shown using a settings service
 * that the caller passes in.
 */
using AlnoVio.Core.Models.PushNotification;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Contracts.Services
{

    public interface IPushNotificationMessagingService
    {
        void ShowNotification(Message message, ISettingsService settings);
        void ProcessIncommingMessage(Message message);
    }
}
