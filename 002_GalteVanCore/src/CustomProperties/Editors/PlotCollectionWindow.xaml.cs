/*
 * Modal editor for a plot collection in which the bindings change the Plot objects directly, with
 * undo done by snapshot. At construction each plot's name, colour, thickness, line type and chart
 * type are copied. OK marks the edit as accepted, while Cancel or any other way of closing without
 * OK writes those copies back. SelectedPlot raises change notifications for binding and starts at
 * the first plot, and the two enum arrays supply the choices for the style pickers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;

namespace GalteVan.Core.CustomProperties.Editors;

using GalteVan.Chart.Classes;
using GalteVan.Chart.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;

public partial class PlotCollectionWindow : MetroWindow, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Taken once, before any edit, so a restore returns each plot to the values it had when the
    /// window opened.
    /// </summary>
    private readonly IReadOnlyList<PlotSnapshot> _originalPlots;
    private bool _accepted;
    private Plot? _selectedPlot;

    public PlotCollectionWindow(ExpandableList<Plot> plots)
    {
        // A null list becomes an empty one, so the snapshot and selection steps below need no null
        // checks.
        Plots = plots ?? new ExpandableList<Plot>();
        _originalPlots = Plots.Select(plot => new PlotSnapshot(plot)).ToList();
        LineTypes = System.Enum.GetValues(typeof(PlotLineType)).Cast<PlotLineType>().ToArray();
        ChartTypes = System.Enum.GetValues(typeof(PlotChartType)).Cast<PlotChartType>().ToArray();

        InitializeComponent();
        DataContext = this;
        SelectedPlot = Plots.FirstOrDefault();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<PlotChartType> ChartTypes { get; }
    public IReadOnlyList<PlotLineType> LineTypes { get; }
    public IReadOnlyList<Plot> Plots { get; }

    public Plot? SelectedPlot
    {
        get => _selectedPlot;
        set
        {
            // Assigning the same instance raises no PropertyChanged.
            if (ReferenceEquals(_selectedPlot, value))
            {
                return;
            }

            _selectedPlot = value;
            OnPropertyChanged(nameof(SelectedPlot));
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Covers closing through the title bar; after Cancel this runs a second time and only
        // rewrites the same values.
        if (!_accepted)
        {
            RestoreOriginalPlots();
        }

        base.OnClosing(e);
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Set before DialogResult, because assigning DialogResult closes the dialog and OnClosing
        // must already see the edit as accepted.
        _accepted = true;
        DialogResult = true;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        RestoreOriginalPlots();
        DialogResult = false;
    }

    private void PlotNameTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Redraws the list entries so that the name being typed shows there.
        plotsList?.Items.Refresh();
    }

    private void ColorPicker_OnSelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color?> e)
    {
        // A cleared picker (null colour) leaves the plot's colour unchanged.
        if (SelectedPlot is null || !e.NewValue.HasValue)
        {
            return;
        }

        SelectedPlot.Color = e.NewValue.Value;
    }

    private void RestoreOriginalPlots()
    {
        foreach (PlotSnapshot snapshot in _originalPlots)
        {
            snapshot.Restore();
        }
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Holds one plot reference and five of its style values; other plot properties are not
    /// captured.
    /// </summary>
    private sealed class PlotSnapshot
    {
        private readonly Plot _plot;
        private readonly PlotChartType _chartType;
        private readonly System.Windows.Media.Color _color;
        private readonly PlotLineType _lineType;
        private readonly string _name;
        private readonly double _thickness;

        public PlotSnapshot(Plot plot)
        {
            _plot = plot;
            _name = plot.Name;
            _color = plot.Color;
            _thickness = plot.Thickness;
            _lineType = plot.LineType;
            _chartType = plot.ChartType;
        }

        public void Restore()
        {
            _plot.Name = _name;
            _plot.Color = _color;
            _plot.Thickness = _thickness;
            _plot.LineType = _lineType;
            _plot.ChartType = _chartType;
        }
    }
}
