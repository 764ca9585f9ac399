/*
 * A disposable handle that, when disposed, removes one observer from the observer list it was
 * given. It holds that list itself rather than a copy, so the removal changes the caller's list.
 */
using System;
using System.Collections.Generic;

namespace AlnoVio.Core.Models.PushNotification
{
    public class Unsubscriber : IDisposable
    {
        private IObserver<Message> observer;
        private IList<IObserver<Message>> observers;

        public Unsubscriber(IList<IObserver<Message>> observers, IObserver<Message> observer)
        {
            this.observers = observers;
            this.observer = observer;
        }

        public void Dispose()
        {
            // Disposing twice does nothing more, because the Contains check skips removal once the
            // observer is gone. A null observer is also skipped.
            if (observer != null && observers.Contains(observer))
                observers.Remove(observer);
        }
    }
}
