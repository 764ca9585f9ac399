/*
 * Holds a checklist category's name and list count for binding. Setting Count raises notifications
 * for Count and CountString, which joins the number with a localized label, e.g. 3 gives "3 "
 * followed by AppResources.ChecklistsAll.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlnoVio.Core.Resources;

namespace AlnoVio.Cross.Presenters
{
    /// <summary>
    /// Binding presenter for one checklist category row: its name and how many lists it holds.
    /// </summary>
    public class CategoryPresenter : INotifyPropertyChanged
    {
        int _count;

        public string Name { get; private set; }

        public int Count
        {
            get => _count;
            set
            {
                _count = value;
                Touch();
            }
        }

        public string CountString => $"{Count} {AppResources.ChecklistsAll}";

        public CategoryPresenter(string name, int count)
        {
            Name = name;
            // The field is set directly, so construction raises no change notifications.
            _count = count;
        }

        public void Touch()
        {
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged(nameof(CountString));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null && propertyName != null)
            {
                // Notifications are raised on the main thread, and only when something is
                // subscribed.
                App.RunOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            }
        }
    }
}
