/*
 * Base for bindable objects. SetProperty stores a new value and raises PropertyChanged with the
 * caller's property name only when the value differs. It returns whether the value changed, so a
 * setter can run extra steps only on a real change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PstMergeApp.ViewModels
{

    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
