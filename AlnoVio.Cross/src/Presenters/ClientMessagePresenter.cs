/*
 * Exposes one ClientMessage's id, title, description, date and response flag for binding, reading
 * each from the wrapped message on every get. Message cannot be replaced from outside, so Touch,
 * which raises change notifications on the main thread, is how a row picks up changes made to that
 * message object.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlnoVio.Core.Models.Message;

namespace AlnoVio.Cross.Presenters
{
    /// <summary>
    /// Binding presenter for one client message row.
    /// </summary>
    public class ClientMessagePresenter : INotifyPropertyChanged
    {
        public ClientMessage Message { get; private set; }

        public ClientMessagePresenter(ClientMessage message)
        {
            Message = message;
        }

        public int ExternalMessageId => Message.ExternalMessageId;

        public string Title => Message.Title;

        public string Description => Message.Description;

        public DateTime? Date => Message.Date;

        public bool ResponseRequired => Message.ResponseRequired;

        public void Touch()
        {
            // ExternalMessageId is left out of these notifications.
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(Date));
            OnPropertyChanged(nameof(ResponseRequired));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null && propertyName != null)
            {
                // Skipped when nothing is subscribed; otherwise raised on the main thread.
                App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
    }
}
