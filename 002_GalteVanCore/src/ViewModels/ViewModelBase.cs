using System.ComponentModel;

namespace GalteVan.Core.ViewModels;

/// <summary>
/// A view model that raises PropertyChanged for the property names it is given.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
