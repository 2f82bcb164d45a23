/*
 * Lets view models raise PropertyChanged with the caller's property name, and only when
 * SetProperty finds the new value differs from the stored one under the type's default equality.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace PelveRio.SheetBridge.UI.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false with no event for an equal value, so callers can skip follow-up work.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
