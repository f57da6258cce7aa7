using System.Windows;
using GalteVan.Core.ViewModels.DataSeries;
using MahApps.Metro.Controls;
using MessageBox = System.Windows.MessageBox;

namespace GalteVan.Core.CustomProperties.Editors;

public partial class DataSeriesParamWindow : MetroWindow
{
	private readonly DataSeriesParamsViewModel _dataSeriesParamsViewModel;
    public DataSeriesParamWindow(DataSeriesParamsViewModel dataSeriesParamsViewModel)
    {
        _dataSeriesParamsViewModel = dataSeriesParamsViewModel;
        InitializeComponent();

        DataContext = _dataSeriesParamsViewModel;
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        // The typed range is committed first, as in InstrumentParamWindow; a range that cannot be
        // committed keeps the dialog open.
        if (!paramView.TryCommitPendingDateRange())
            return;

        // Setting DialogResult closes the window and makes ShowDialog return true; any other way
        // of closing returns false.
        DialogResult = true;
    }
}
