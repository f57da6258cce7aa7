using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalteVan.Core.ViewModels;

/// <summary>
/// Base of the view models the windows bind to: raises PropertyChanged for a property by name.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
