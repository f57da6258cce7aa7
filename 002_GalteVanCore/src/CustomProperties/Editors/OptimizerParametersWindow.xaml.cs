/*
 * Modal dialog with an Optimizer as its data context. Its button handler only closes the dialog
 * with DialogResult set to true.
 */
using System.Windows;
using GalteVan.Core.DataCalc.Optimization;
using MahApps.Metro.Controls;
using MessageBox = System.Windows.MessageBox;

namespace GalteVan.Core.CustomProperties.Editors;

public partial class OptimizerParametersWindow : MetroWindow
{
    public OptimizerParametersWindow(Optimizer optimizer)
    {
        DataContext = optimizer;
        InitializeComponent();
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
