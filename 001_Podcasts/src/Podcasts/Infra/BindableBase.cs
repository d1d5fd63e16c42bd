/*
 * Base for bindable view models: SetProperty stores a value and raises PropertyChanged only when
 * the value differs under the type's default equality. Also declares the navigation mode enum.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Podcasts.MVVM
{
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns whether the value changed, so callers can raise dependent properties only in
        /// that case. CallerMemberName fills in the name of the calling property.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Podcasts.MVVM.NavigationFramework
{
    public enum PageNavigationMode
    {
        New,
        Back,
        Forward,
    }
}
