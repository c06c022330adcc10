/*
 * Supplies property change notification to view models: SetProperty stores a value and raises
 * PropertyChanged under the calling property's name only when the value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welredex.WPF.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses object.Equals, so an equal value raises nothing and returns false, which
            // callers use to skip follow-up work.
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
