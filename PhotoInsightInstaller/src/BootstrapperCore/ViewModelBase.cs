using System.ComponentModel;

namespace BootstrapperCore
{
    /// <summary>
    /// The base of the setup window's bindable objects, as the localizations.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
