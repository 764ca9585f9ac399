/*
 * Turns one checklist value into bindable display state. Init sends photo values to
 * TryValueAsPhoto, which clears the text and spec status and exposes the photo path. Any other
 * value gets its display text and spec status, with the photo fields cleared. Every setter raises
 * a change notification, and OnPropertyChanged posts it to the main thread.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using AlnoVio.Core;
using AlnoVio.Core.Models;
using Xamarin.Forms;

namespace AlnoVio.Cross.ViewModels
{
    public class ChecklistValueViewModel : INotifyPropertyChanged
    {
        bool _hasPhoto;
        public bool HasPhoto
        {
            get => _hasPhoto;
            set
            {
                _hasPhoto = value;
                OnPropertyChanged();
            }
        }

        string _photoPath;
        public string PhotoPath
        {
            get => _photoPath;
            set
            {
                _photoPath = value;
                OnPropertyChanged();
            }
        }

        string _displayValue;
        public string DisplayValue
        {
            get => _displayValue;
            set
            {
                _displayValue = value;
                OnPropertyChanged();
            }
        }

        InSpecStatus _isInSpec;
        public InSpecStatus IsInSpec
        {
            get => _isInSpec;
            set
            {
                _isInSpec = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A null value returns before anything is assigned, so the values from the previous Init
        /// stay bound.
        /// </summary>
        public void Init(IChecklistValue value)
        {
            if(value == null) return;

            // A photo value sets all four properties itself, so the non-photo assignments below
            // must be skipped for it.
            if(TryValueAsPhoto(value)) return;

            DisplayValue = value.DisplayValue;
            IsInSpec = value.IsInSpec;
            HasPhoto = false;
            PhotoPath = null;
        }

        bool TryValueAsPhoto(IChecklistValue value)
        {
            var photo = value as PhotoChecklistValue;

            if(photo == null)
            {
                return false;
            }

            IsInSpec = InSpecStatus.Unset;
            DisplayValue = null;

            // A null or empty path gives HasPhoto false, but PhotoPath is still assigned that null
            // or empty value on the next line.
            HasPhoto = !string.IsNullOrEmpty(photo.PhotoPath);
            PhotoPath = photo.PhotoPath;

            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers, or no name from CallerMemberName, nothing is posted to the main
            // thread. Setters notify even when the new value equals the old one.
            if(PropertyChanged == null || propertyName == null)
                return;

            App.RunOnMainThread(() => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); });
        }
    }
}
