using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalteVan.Core.Classes;
using GalteVan.Core.UI.Windows;

namespace GalteVan.Core.UI.Controls;

/// <summary>
/// The grid of an instrument search: it shows its data context's InstrumentsView, keeps
/// SelectedInstrument in step with the selected row, and draws one column per visible entry of
/// InstrumentColumnCustomization (header, width, the row property of the column's name). "View..."
/// in its context menu runs the selected row's ViewCommand; "Columns..." edits that layout in the
/// view settings window.
/// </summary>
public class CustomizationListView : ListView
{
    private static readonly DependencyProperty ColumnCustomizationProperty = DependencyProperty.Register(
        "ColumnCustomization", typeof(GridColumnCustomization), typeof(CustomizationListView),
        new PropertyMetadata(null, (d, e) => ((CustomizationListView)d).OnColumnCustomizationChanged(e)));

    public CustomizationListView()
    {
        SetBinding(ItemsSourceProperty, new Binding("InstrumentsView"));
        SetBinding(SelectedItemProperty, new Binding("SelectedInstrument") { Mode = BindingMode.TwoWay });
        SetBinding(ColumnCustomizationProperty, new Binding("InstrumentColumnCustomization"));

        var columnsItem = new MenuItem { Header = "Columns..." };
        columnsItem.Click += (_, _) => EditColumns();
        // The selected row's ViewCommand (the providers' row view models have one) opens its
        // instrument window.
        var viewItem = new MenuItem { Header = "View..." };
        viewItem.SetBinding(MenuItem.CommandProperty, new Binding("SelectedInstrument.ViewCommand"));
        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(viewItem);
        ContextMenu.Items.Add(columnsItem);
    }

    private GridColumnCustomization ColumnCustomization => (GridColumnCustomization)GetValue(ColumnCustomizationProperty);

    private void OnColumnCustomizationChanged(DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is GridColumnCustomization { Columns: not null } old)
            old.Columns.CollectionChanged -= Columns_CollectionChanged;
        if (e.NewValue is GridColumnCustomization { Columns: not null } current)
            current.Columns.CollectionChanged += Columns_CollectionChanged;

        BuildColumns();
    }

    private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => BuildColumns();

    private void BuildColumns()
    {
        var gridView = new GridView();
        foreach (var column in ColumnCustomization?.Columns?.Where(column => column.IsVisible) ?? Enumerable.Empty<GridColumnInfo>())
        {
            var gridColumn = new GridViewColumn
            {
                Header = column.Header,
                Width = column.Width,
                DisplayMemberBinding = new Binding(column.Name)
            };
            // A width dragged in the grid is kept in the layout.
            DependencyPropertyDescriptor.FromProperty(GridViewColumn.WidthProperty, typeof(GridViewColumn))
                .AddValueChanged(gridColumn, (_, _) => column.Width = gridColumn.Width);
            gridView.Columns.Add(gridColumn);
        }

        View = gridView;
    }

    /// <summary>
    /// The window edits the layout's column entries in place; OK redraws the columns and stores the
    /// layout for the next start.
    /// </summary>
    private void EditColumns()
    {
        if (ColumnCustomization?.Columns == null)
            return;

        var window = new ViewSettingsWindow(ColumnCustomization.Columns.ToList()) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true)
            return;

        BuildColumns();
        SystemOptions.Instance.SaveViewOption(ColumnCustomization);
    }
}
