/*
 * Raises PropertyChanged for view models. SetField stores a value and notifies only when it
 * differs, and returns whether it changed so callers can raise dependent properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelveRio.InstantClash.UI.ViewModels
{
    /// <summary>INotifyPropertyChanged helper. Avoids CommunityToolkit dependency.</summary>
    internal abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string prop = null)
        {
            // Uses object.Equals, so a reference type without value equality counts as changed
            // only when a different instance is assigned.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(prop);
            return true;
        }
    }
}
