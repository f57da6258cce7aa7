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
/// One grid column: the property it shows, its header, whether it is shown and its width. It holds
/// no WPF type in its fields or public members, so a layout is stored and read back (JSON) where
/// WPF does not load; the constructor that takes a Visibility is the managers' (Hidden counts as
/// not shown).
/// </summary>
public class GridColumnInfo
{
    public GridColumnInfo()
    {
    }

    internal GridColumnInfo(string name, string header, Visibility visibility, double width)
    {
        Name = name;
        Header = header;
        IsVisible = visibility == Visibility.Visible;
        Width = width;
    }

    public string Name { get; set; }

    public string Header { get; set; }

    public bool IsVisible { get; set; } = true;

    public double Width { get; set; }
}
