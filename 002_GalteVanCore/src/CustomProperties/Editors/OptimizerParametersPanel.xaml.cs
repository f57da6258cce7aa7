/*
 * Shows an optimizer's parameters grouped by GroupName. When the data context changes to an
 * Optimizer whose OptimizerParameters is an IList, that list is wrapped in a grouping
 * ListCollectionView and given to parameterItems. Any other data context, null included, clears
 * the items.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalteVan.Core.DataCalc.Optimization;

namespace GalteVan.Core.CustomProperties.Editors;

public partial class OptimizerParametersPanel : UserControl
{
    public OptimizerParametersPanel()
    {
        InitializeComponent();
        DataContextChanged += OptimizerParametersPanel_DataContextChanged;
    }

    private void OptimizerParametersPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is Optimizer optimizer && optimizer.OptimizerParameters is IList parameters)
        {
            // A new view is built on every data context change. A null or non-list parameter
            // collection falls through to clearing the items.
            var view = new ListCollectionView(parameters);
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(OptimizerParameter.GroupName)));
            parameterItems.ItemsSource = view;
            return;
        }

        parameterItems.ItemsSource = null;
    }
}
