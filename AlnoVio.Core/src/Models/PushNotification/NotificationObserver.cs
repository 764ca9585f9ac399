/*
 * Receives push messages for one topic and raises each one again as the OnMessageReceived event.
 * Register subscribes this observer to a notification service and keeps the id that comes back.
 * Unregister hands the topic and that id back to the service. Calling Unregister before Register
 * therefore passes a null id.
 */
using AlnoVio.Core.Services;
using AlnoVio.Logging;
using System;

namespace AlnoVio.Core.Models.PushNotification
{
    public class NotificationObserver : IObserver<Message>
    {
        public event MessageReceived OnMessageReceived;
       
        private string _topic;
        private string _id;
        public NotificationObserver(string topic)
        {
            _topic = topic;
        }

        public void OnCompleted()
        {
            Logger.Info("NotificationObserver OnCompleted!");
        }

        public void OnError(Exception error)
        {
            Logger.Error(error.Message);
        }

        public void OnNext(Message message)
        {
            // The null-conditional invoke means a message that arrives while no handler is
            // attached is dropped.
            OnMessageReceived?.Invoke(message);
        }

        public void Unregister(INotificationService subject)
        {
            // A null subject is skipped, and _id is kept.
            if (subject != null)
            {
                subject.Unsubscribe(_topic, _id);

            }
                

        }

        public void Register(INotificationService subject)
        {
            // The current _id is passed in and replaced by what the service returns. A null
            // subject sets _id to null.
            _id = subject?.Subscribe(this, _topic, _id);
            
        }
    }
}
