/*
 * Dialog built on a SelectSeriesViewModel that serves both as its data context and as the holder
 * of the result. On load it preselects the first series when none is chosen yet, shows the
 * empty-list text when there are no candidates, and logs the candidate count. The button closes
 * the dialog with a true DialogResult, and the caller reads the choice from the view model. A
 * theming helper walks the visual tree that has already been generated and swaps light or missing
 * brushes for the application's theme brushes.
 */
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GalteVan.Core.CustomProperties.ViewModels;
using GalteVan.Core.Controllers;

namespace GalteVan.Core.CustomProperties.Editors;

public partial class SelectSeriesWindow : MetroWindow
{
    private readonly SelectSeriesViewModel _selectSeriesViewModel;

    public SelectSeriesWindow(SelectSeriesViewModel selectSeriesViewModel)
    {
        _selectSeriesViewModel = selectSeriesViewModel;
        DataContext = _selectSeriesViewModel;

        InitializeComponent();
        Loaded += SelectSeriesWindow_Loaded;
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog and makes ShowDialog return true; the chosen
        // series stays in the view model.
        DialogResult = true;
    }

    private void SelectSeriesWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Fills only an empty selection, and only when candidates exist, so a series the caller
        // preselected is kept.
        if (_selectSeriesViewModel?.SelectedSeries == null &&
            _selectSeriesViewModel?.SeriesCollection?.Count > 0)
        {
            _selectSeriesViewModel!.SelectedSeries = _selectSeriesViewModel.SeriesCollection.FirstOrDefault();
        }

        // A null view model or collection counts as zero series, which shows the empty text.
        var seriesCount = _selectSeriesViewModel?.SeriesCollection?.Count ?? 0;
        EmptySeriesText.Visibility = seriesCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        LogController.PrintDebug($"Input series selector opened with {seriesCount} candidate series.");
    }

    private void ApplyMatteThemeToGeneratedControls()
    {
        // Each brush falls back when its resource is missing or is not a Brush: most fall back to
        // system brushes, the header brush to the control brush.
        var application = Application.Current;
        Brush windowBrush = application?.TryFindResource("WindowBackgroundBrush") as Brush ?? SystemColors.WindowBrush;
        Brush controlBrush = application?.TryFindResource("ControlBackgroundBrush") as Brush ?? SystemColors.WindowBrush;
        Brush headerBrush = application?.TryFindResource("ThemeHeaderBarColor") as Brush ?? controlBrush;
        Brush borderBrush = application?.TryFindResource("ControlBorderBrush") as Brush ?? SystemColors.ActiveBorderBrush;
        Brush foreground = application?.TryFindResource("ControlForegroundBrush") as Brush ?? SystemColors.ControlTextBrush;

        // Only the first matching branch applies to an element, so the order of the branches
        // decides which style a type gets.
        foreach (DependencyObject element in EnumerateVisualChildren(this))
        {
            if (element is Border border)
            {
                // Borders and panels keep dark, transparent or non-solid backgrounds; only missing
                // or light ones are replaced.
                if (IsLightBrush(border.Background))
                {
                    border.Background = windowBrush;
                }

                // A border with no brush at all also gets the theme border brush.
                if (border.BorderBrush is null || IsLightBrush(border.BorderBrush))
                {
                    border.BorderBrush = borderBrush;
                }
            }
            else if (element is Panel panel)
            {
                if (IsLightBrush(panel.Background))
                {
                    panel.Background = windowBrush;
                }
            }
            else if (element is ScrollViewer scrollViewer)
            {
                // Scroll viewers, scroll bars, text blocks, text boxes and combo boxes are
                // repainted whatever their current brushes are.
                scrollViewer.Background = windowBrush;
            }
            else if (element is ScrollBar scrollBar)
            {
                scrollBar.Background = controlBrush;
                scrollBar.Foreground = foreground;
            }
            else if (element is TextBlock textBlock)
            {
                textBlock.Foreground = foreground;
            }
            else if (element is Label label)
            {
                label.Foreground = foreground;
                if (IsLightBrush(label.Background))
                {
                    label.Background = windowBrush;
                }
            }
            else if (element is TextBox textBox)
            {
                textBox.Background = controlBrush;
                textBox.Foreground = foreground;
                textBox.BorderBrush = borderBrush;
                textBox.CaretBrush = foreground;
            }
            else if (element is ComboBox comboBox)
            {
                comboBox.Background = controlBrush;
                comboBox.Foreground = foreground;
                comboBox.BorderBrush = borderBrush;
            }
            else if (element is ComboBoxItem comboBoxItem)
            {
                comboBoxItem.Background = controlBrush;
                comboBoxItem.Foreground = foreground;
            }
            else if (element is ListViewItem listViewItem)
            {
                // List items keep a dark background but always take the theme foreground.
                if (IsLightBrush(listViewItem.Background))
                {
                    listViewItem.Background = controlBrush;
                }

                listViewItem.Foreground = foreground;
            }
            else if (element is HeaderedItemsControl headeredItemsControl)
            {
                headeredItemsControl.Background = headerBrush;
                headeredItemsControl.Foreground = foreground;
            }
        }
    }

    /// <summary>
    /// Treats null as light so that unset brushes get replaced, and keeps the shared Transparent
    /// brush and any non-solid brush. A solid colour counts as light only when all three channels
    /// exceed 160: (200,200,200) is light, (200,200,100) is not. Alpha is not checked.
    /// </summary>
    private static bool IsLightBrush(Brush? brush)
    {
        if (brush is null)
        {
            return true;
        }

        if (brush == Brushes.Transparent)
        {
            return false;
        }

        if (brush is not SolidColorBrush solidColorBrush)
        {
            return false;
        }

        System.Windows.Media.Color color = solidColorBrush.Color;
        return color.R > 160 && color.G > 160 && color.B > 160;
    }

    /// <summary>
    /// Depth-first, with each parent yielded before its children and the root itself excluded; a
    /// null root yields nothing. Elements not yet in the visual tree are not found.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateVisualChildren(DependencyObject? root)
    {
        if (root is null)
        {
            yield break;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            yield return child;

            foreach (DependencyObject descendant in EnumerateVisualChildren(child))
            {
                yield return descendant;
            }
        }
    }
}
