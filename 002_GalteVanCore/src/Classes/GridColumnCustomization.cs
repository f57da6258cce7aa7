using System.Collections.ObjectModel;
using System.Windows;

namespace GalteVan.Core.Classes;

/// <summary>
/// The saved column layout of one grid, kept in SystemOptions.ViewOptions under its name.
/// </summary>
public class GridColumnCustomization
{
    public string Name { get; set; }

    public ObservableCollection<GridColumnInfo> Columns { get; set; } = new ObservableCollection<GridColumnInfo>();
}

/// <summary>
/// One grid column: the property it shows, its header, whether it is shown and its width.
/// </summary>
public class GridColumnInfo
{
    public GridColumnInfo()
    {
    }

    public GridColumnInfo(string name, string header, Visibility visibility, double width)
    {
        Name = name;
        Header = header;
        Visibility = visibility;
        Width = width;
    }

    public string Name { get; set; }

    public string Header { get; set; }

    public Visibility Visibility { get; set; }

    public double Width { get; set; }
}
