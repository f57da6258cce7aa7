using System.Collections.ObjectModel;

namespace GalteVan.Chart.Classes;

/// <summary>
/// A list that the property grid shows as one expandable entry (a script's plots).
/// </summary>
public class ExpandableList<T> : ObservableCollection<T>
{
}
