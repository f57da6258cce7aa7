/*
 * Property grid editor for the input series of an indicator. ResolveEditor binds it to the owner
 * of the grid item, and the button opens SelectSeriesWindow to pick a new input. For an indicator
 * it keeps that indicator and a SelectSeriesViewModel built from its calculation context, and
 * shows the current input. For a strategy it shows the context name with the button disabled. On
 * OK, a numeric series becomes the indicator's input.
 */
using System.Windows;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using Xceed.Wpf.Toolkit.PropertyGrid;
using System.Windows.Controls;
using GalteVan.Core.DataCalc;
using GalteVan.Core.CustomProperties.ViewModels;
using GalteVan.Core.CustomProperties.Editors;
using GalteVan.Core.Controllers;
using GalteVan.Chart.Interfaces;

namespace GalteVan.Core.CustomProperties.Editors
{
    /// <summary>
    /// Interaction logic for SeriesEditor.xaml
    /// </summary>
    public partial class SeriesEditor : UserControl, ITypeEditor
    {
        private GalteVan.Core.DataCalc.DataCalcContext _dataCalcContext;
        private SelectSeriesViewModel _selectSeriesViewModel;
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(SeriesEditor));

        /// <summary>
        /// Set only when the grid item belongs to an indicator; the click handler does nothing
        /// while this or the view model is null.
        /// </summary>
        private IndicatorBase indicator;

        public SeriesEditor()
        {
            InitializeComponent();
            
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
        {
            if (propertyItem.Instance is IndicatorBase currentIndicator)
            {
                indicator = currentIndicator;
                button.IsEnabled = true;
                _dataCalcContext = indicator.GetDataCalcContext();
                _selectSeriesViewModel = new SelectSeriesViewModel(_dataCalcContext);
                // "Close" is shown when the indicator has no input.
                textBox.Text = indicator.Input?.ToString() ?? "Close";
            }
            else if (propertyItem.Instance is StrategyBase strategy)
            {
                _dataCalcContext = strategy.GetDataCalcContext();
                textBox.Text = _dataCalcContext?.Name ?? string.Empty;
                button.IsEnabled = false;
            }

            // Returned for any owner type; an owner that is neither an indicator nor a strategy
            // leaves the text and the button unchanged.
            return this;
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (indicator == null || _selectSeriesViewModel == null)
                {
                    LogController.Print("Input series selection failed: indicator context is unavailable.", true);
                    return;
                }

                // Init and Select both receive the current input, so the dialog opens with the
                // series already in use.
                _selectSeriesViewModel.Init(indicator.Input);
                _selectSeriesViewModel.Select(indicator.Input);

                var selectSeriesWin = new SelectSeriesWindow(_selectSeriesViewModel)
                {
                    Owner = Window.GetWindow(this)
                };
                if (selectSeriesWin.ShowDialog() == true)
                {
                    // Only an ISeries<double> can become the input; any other selection is logged
                    // and the current input stays.
                    if (_selectSeriesViewModel.SelectedSeries is ISeries<double> selectedSeries)
                    {
                        indicator.SetInput(selectedSeries);
                        textBox.Text = indicator.Input?.ToString() ?? selectedSeries.ToString();
                    }
                    else
                    {
                        LogController.Print("Input series selection failed: selected item is not a numeric data series.", true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged together with the stack trace instead of escaping the click
                // handler.
                LogController.Print($"Input series selection failed: {ex.Message}\n{ex.StackTrace}", true);
            }
        }
    }
}
