/*
 * Acts as a property-grid type editor. When the grid resolves it for a property, it clears the
 * item's read-only flag and returns itself. If the edited object is a StrategyBase, it also points
 * the inner parameters panel at that strategy's Optimizer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using GalteVan.Core.DataCalc;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace GalteVan.Core.CustomProperties.Editors;

public partial class OptimizerParametersEditor : UserControl, ITypeEditor
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(object), typeof(OptimizerParametersEditor), new PropertyMetadata(default(object)));

    public OptimizerParametersEditor()
    {
        InitializeComponent();
    }

    public object Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }


    public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
    {
        propertyItem.IsReadOnly = false; // Force the ReadOnly value back to false!
        // Only StrategyBase instances supply an optimizer here; for any other instance the panel's
        // data context is not set by this method.
        if(propertyItem.Instance is StrategyBase strategyBase)
            parametersPanel.DataContext = strategyBase.Optimizer;
        return this;
    }
}
