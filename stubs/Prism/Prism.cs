// Stand-in for the Prism library (not served by any registry here): only the two types the
// project uses, BindableBase and INavigationParameters.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prism.Mvvm
{
    /// <summary>Stand-in: INotifyPropertyChanged with a SetProperty helper.</summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

namespace Prism.Navigation
{
    /// <summary>Stand-in: navigation parameters, a name/value collection.</summary>
    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
    }
}
