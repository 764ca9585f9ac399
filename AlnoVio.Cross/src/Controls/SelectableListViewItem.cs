/*
 * Wraps a value of any type with a selection flag that raises PropertyChanged, so a list row can
 * bind to IsSelected.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlnoVio.Cross.Controls
{
    public class SelectableListViewItem<T>: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Item raises no change notification, so replacing it does not update bound views.
        /// </summary>
        public T Item { get; set; }

        bool _isSelected;
        public bool IsSelected
        {
            get {
                return _isSelected;
            }
            set {
                // Setting the current value again raises no event.
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
