/*
 * Property-grid editor for a list of Plot appearances. It shows a count summary and opens
 * PlotCollectionWindow as a modal dialog when the edit button or the surrounding surface is
 * clicked. The plot list is resolved lazily from the PropertyItem, either from a
 * CustomPropertyItem's value or from a ScriptBase's Plots property. After the dialog is accepted,
 * the editor refreshes the summary, passes the list to the owning ScriptBase, redraws its chart
 * and raises a bubbling PlotAppearancesApplied event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalteVan.Chart.Classes;
using GalteVan.Core.DataCalc;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace GalteVan.Core.CustomProperties.Editors;

public partial class PlotCollectionEditor : UserControl, ITypeEditor
{
    /// <summary>
    /// Setting PropertyItem, through ResolveEditor or a binding, re-resolves the plot list via
    /// OnPropertyItemChanged.
    /// </summary>
    public static readonly DependencyProperty PropertyItemProperty = DependencyProperty.Register(
        nameof(PropertyItem), typeof(PropertyItem), typeof(PlotCollectionEditor),
        new PropertyMetadata(null, OnPropertyItemChanged));

    public static readonly RoutedEvent PlotAppearancesAppliedEvent = EventManager.RegisterRoutedEvent(
        nameof(PlotAppearancesApplied), RoutingStrategy.Bubble, typeof(RoutedEventHandler),
        typeof(PlotCollectionEditor));

    /// <summary>
    /// Cached list being edited. It stays null until a PropertyItem yields plots, and CanOpenEditor
    /// and OpenEditor retry the lookup while it is still null.
    /// </summary>
    private ExpandableList<Plot>? _plots;
    /// <summary>
    /// Set for the duration of ShowDialog, so a reentrant call to OpenEditor returns without
    /// opening a second dialog.
    /// </summary>
    private bool _isOpeningEditor;

    public PlotCollectionEditor()
    {
        InitializeComponent();
        // Runs before any PropertyItem exists, so the summary starts as "No plot appearances" with
        // the button disabled.
        RefreshSummary();
    }

    public PropertyItem? PropertyItem
    {
        get => (PropertyItem?)GetValue(PropertyItemProperty);
        set => SetValue(PropertyItemProperty, value);
    }

    public event RoutedEventHandler PlotAppearancesApplied
    {
        add => AddHandler(PlotAppearancesAppliedEvent, value);
        remove => RemoveHandler(PlotAppearancesAppliedEvent, value);
    }

    public FrameworkElement ResolveEditor(PropertyItem propertyItem)
    {
        PropertyItem = propertyItem;
        return this;
    }

    private static void OnPropertyItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PlotCollectionEditor editor)
            editor.AttachPropertyItem(e.NewValue as PropertyItem);
    }

    private void AttachPropertyItem(PropertyItem? propertyItem)
    {
        // Only an item marked read-only is changed; a null item is skipped by the null-conditional
        // check.
        if (propertyItem?.IsReadOnly == true)
            propertyItem.IsReadOnly = false;

        // Replaces the cache even with null, so switching to an item without plots disables the
        // button.
        _plots = ResolvePlots(propertyItem);

        RefreshSummary();
    }

    private void RefreshSummary()
    {
        var count = _plots?.Count ?? 0;
        // For example, a list of 3 plots reads "3 appearances", and a missing list counts as 0.
        summaryTextBox.Text = count switch
        {
            0 => "No plot appearances",
            1 => "1 appearance",
            _ => $"{count} appearances"
        };

        editButton.IsEnabled = CanOpenEditor();
    }

    private void EditButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenEditor();
    }

    /// <summary>
    /// A press anywhere on the surface except the edit button is marked handled and moves focus to
    /// the button. The matching mouse-up opens the dialog, so a click on the surface behaves like a
    /// button click. Presses on the button itself pass through to its own Click handler.
    /// </summary>
    private void EditorSurface_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsFromEditButton(e.OriginalSource))
            return;

        if (!CanOpenEditor())
            return;

        e.Handled = true;
        editButton.Focus();
    }

    private void EditorSurface_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (IsFromEditButton(e.OriginalSource))
            return;

        if (!CanOpenEditor())
            return;

        e.Handled = true;
        OpenEditor();
    }

    /// <summary>
    /// Resolving the list here fills the cache as a side effect. RefreshSummary and both mouse
    /// handlers therefore trigger the lookup.
    /// </summary>
    private bool CanOpenEditor()
    {
        if (_plots == null)
            _plots = ResolvePlots(PropertyItem);

        return _plots != null;
    }

    private void OpenEditor()
    {
        if (_plots == null)
            _plots = ResolvePlots(PropertyItem);

        // Returns when no list can be resolved or a dialog is already open.
        if (!CanOpenEditor() || _isOpeningEditor)
            return;

        bool changed;
        try
        {
            _isOpeningEditor = true;
            var editorWindow = new PlotCollectionWindow(_plots!)
            {
                Owner = Window.GetWindow(this)
            };
            // Only an explicit true DialogResult counts as a change; cancelling or closing the
            // window leaves everything unchanged.
            changed = editorWindow.ShowDialog() == true;
        }
        finally
        {
            _isOpeningEditor = false;
        }
        if (!changed)
            return;

        RefreshSummary();
        
        // The ScriptBase gets the property name and the edited list, then redraws its chart. For
        // other instances only the summary refresh and the event follow.
        if(PropertyItem?.Instance is ScriptBase scriptBase)
        {
            scriptBase.CheckGalteVanProperty(PropertyItem.PropertyName, _plots);
            scriptBase.InvalidateChartVisual();
        }

        // Bubbles up so enclosing elements can react once the change is applied.
        RaiseEvent(new RoutedEventArgs(PlotAppearancesAppliedEvent, this));
    }

    private static ExpandableList<Plot>? ResolvePlots(PropertyItem? propertyItem)
    {
        // A CustomPropertyItem holding a plot list takes precedence. Otherwise the list comes from
        // ScriptBase.Plots, but only when the property name matches exactly under a case-sensitive
        // ordinal comparison.
        if (propertyItem is CustomPropertyItem { Value: ExpandableList<Plot> plots })
            return plots;

        if (propertyItem?.Instance is ScriptBase scriptBase
            && string.Equals(propertyItem.PropertyName, nameof(ScriptBase.Plots), StringComparison.Ordinal))
        {
            return scriptBase.Plots;
        }

        return null;
    }

    private bool IsFromEditButton(object? originalSource)
    {
        // Walks up from the clicked element, preferring the logical parent and falling back to the
        // visual parent. A click on any element nested inside the button therefore still counts as
        // the button.
        for (var element = originalSource as DependencyObject;
             element != null;
             element = element is FrameworkElement frameworkElement
                 ? frameworkElement.Parent ?? VisualTreeHelper.GetParent(element)
                 : VisualTreeHelper.GetParent(element))
        {
            if (ReferenceEquals(element, editButton))
                return true;
        }

        return false;
    }
}
