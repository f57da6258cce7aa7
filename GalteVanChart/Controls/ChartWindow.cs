// The window of the plain WPF stand-in chart (the product's chart window is not rebuilt): a
// ChartStandIn over one data-calc context, with an Indicators menu that adds an indicator (any
// indicator class loaded in the program) and opens each script's settings: its input series,
// its plots and, for a strategy, its optimizer parameters, in the property-grid editors; and a
// Strategies menu that adds a strategy (any strategy class loaded, as the Backtest window lists
// them) and switches each strategy's Enabled. While the window is open its Chart follows the
// connection's live data and the window redraws; closing it closes the Chart.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.Controllers;
using GalteVan.Core.CustomProperties.Editors;
using GalteVan.Core.DataCalc;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace GalteVan.Chart.Controls;

public class ChartWindow : Window
{
    private readonly ChartStandIn _chart;
    private readonly Chart.Classes.Chart _liveChart;
    private readonly MenuItem _indicatorsMenu = new MenuItem { Header = "_Indicators" };
    private readonly MenuItem _strategiesMenu = new MenuItem { Header = "_Strategies" };

    public ChartWindow(DataCalcContext dataCalcContext)
    {
        _chart = new ChartStandIn(dataCalcContext);
        Title = dataCalcContext.Name;
        Width = 1000;
        Height = 600;

        _indicatorsMenu.SubmenuOpened += (_, _) => FillIndicatorsMenu();
        _indicatorsMenu.Items.Add(new MenuItem());
        _strategiesMenu.SubmenuOpened += (_, _) => FillStrategiesMenu();
        _strategiesMenu.Items.Add(new MenuItem());
        var menu = new Menu();
        menu.Items.Add(_indicatorsMenu);
        menu.Items.Add(_strategiesMenu);

        _liveChart = new Chart.Classes.Chart(dataCalcContext);
        _liveChart.TicksProcessed += (_, _) => Dispatcher.BeginInvoke(_chart.InvalidateVisual);
        _liveChart.Open();
        Closed += (_, _) => _liveChart.Close();

        var root = new DockPanel();
        DockPanel.SetDock(menu, Dock.Top);
        root.Children.Add(menu);
        root.Children.Add(_chart);
        Content = root;
    }

    private DataCalcContext DataCalcContext => _chart.DataCalcContext;

    private void FillIndicatorsMenu()
    {
        _indicatorsMenu.Items.Clear();
        var addMenu = new MenuItem { Header = "Add" };
        var indicatorTypes = CustomScriptCompiler.GetLoadedTypes<IndicatorBase>();
        foreach (var type in indicatorTypes)
        {
            var item = new MenuItem { Header = type.Name };
            item.Click += (_, _) => AddIndicator(type);
            addMenu.Items.Add(item);
        }

        addMenu.IsEnabled = indicatorTypes.Count > 0;
        _indicatorsMenu.Items.Add(addMenu);
        _indicatorsMenu.Items.Add(new Separator());
        foreach (var script in DataCalcContext.Scripts.Where(script => script.Parent == null))
        {
            var item = new MenuItem { Header = script.DisplayName + " settings..." };
            item.Click += (_, _) => ShowSettings(script);
            _indicatorsMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Add lists the loaded strategy classes; below it, each strategy on the chart with its
    /// Enabled switch.
    /// </summary>
    private void FillStrategiesMenu()
    {
        _strategiesMenu.Items.Clear();
        var addMenu = new MenuItem { Header = "Add" };
        var strategyTypes = CustomScriptCompiler.GetLoadedTypes<StrategyBase>();
        foreach (var type in strategyTypes)
        {
            var item = new MenuItem { Header = type.Name };
            item.Click += (_, _) => AddStrategy(type);
            addMenu.Items.Add(item);
        }

        addMenu.IsEnabled = strategyTypes.Count > 0;
        _strategiesMenu.Items.Add(addMenu);
        _strategiesMenu.Items.Add(new Separator());
        foreach (var strategy in DataCalcContext.Scripts.OfType<StrategyBase>())
        {
            var item = new MenuItem { Header = strategy.DisplayName + " enabled", IsCheckable = true, IsChecked = strategy.Enabled };
            item.Click += (_, _) => strategy.Enabled = item.IsChecked;
            _strategiesMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// The series the new script adds with AddDataSeries are loaded before the chart is calculated
    /// again, and then follow the live data.
    /// </summary>
    private async void AddStrategy(Type type)
    {
        _liveChart.AddStrategy((StrategyBase)Activator.CreateInstance(type));
        await DataCalcContext.LoadPendingDataSeriesAsync();
        Recalculate();
        _liveChart.Open();
    }

    private async void AddIndicator(Type type)
    {
        DataCalcContext.AddScript((ScriptBase)Activator.CreateInstance(type));
        await DataCalcContext.LoadPendingDataSeriesAsync();
        Recalculate();
        _liveChart.Open();
    }

    /// <summary>
    /// The settings window edits the script in place; the chart is calculated again when it closes.
    /// </summary>
    private void ShowSettings(ScriptBase script)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        if (script is IndicatorBase)
            AddEditor(panel, "Input series", new SeriesEditor().ResolveEditor(Item(script, nameof(ScriptBase.Input))));
        AddEditor(panel, "Plots", new PlotCollectionEditor().ResolveEditor(Item(script, nameof(ScriptBase.Plots))));
        if (script is StrategyBase)
            AddEditor(panel, "Optimizer parameters", new OptimizerParametersEditor().ResolveEditor(Item(script, nameof(StrategyBase.Optimizer))));

        var settings = new Window
        {
            Title = script.DisplayName,
            Owner = this,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };
        settings.ShowDialog();
        Recalculate();
    }

    private static PropertyItem Item(ScriptBase script, string propertyName)
        => new PropertyItem { Instance = script, PropertyName = propertyName };

    private static void AddEditor(Panel panel, string caption, FrameworkElement editor)
    {
        panel.Children.Add(new TextBlock { Text = caption, Margin = new Thickness(0, 6, 0, 2) });
        panel.Children.Add(editor);
    }

    private void Recalculate()
    {
        DataCalcContext.Calculate();
        _chart.InvalidateVisual();
    }
}
