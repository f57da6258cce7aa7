using System.Collections.ObjectModel;

namespace GalteVan.Core.ViewModels.Instruments;

/// <summary>
/// A named list of instruments: a saved instrument list, or the instruments of one connection.
/// </summary>
public class InstrumentListViewModel
{
    /// <summary>
    /// The saved list's id; 0 for a list built from a connection.
    /// </summary>
    public int Id { get; set; }

    public string Name { get; set; }

    public ObservableCollection<InstrumentViewModel> Instruments { get; set; } = new ObservableCollection<InstrumentViewModel>();
}
