/*
 * Hosts a parameter editor bound to the supplied view model. On accept, the embedded paramView
 * must first commit any pending date range. If the view's context is a DataSeriesParamsViewModel,
 * the accepted range is logged, and the dialog then closes with a true result.
 */
using GalteVan.Core.Controllers;
using GalteVan.Core.UI.Views;
using GalteVan.Core.ViewModels;
using GalteVan.Core.ViewModels.DataSeries;

namespace GalteVan.Core.UI.Windows
{
    /// <summary>
    /// Interaction logic for InstrumentParamWindow.xaml
    /// </summary>
    public partial class InstrumentParamWindow : MahApps.Metro.Controls.MetroWindow
    {
        public InstrumentParamWindow(ViewModelBase viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        void ButtonBase_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Returning here leaves DialogResult unset, so the window stays open for the user to
            // correct the range.
            if (!paramView.TryCommitPendingDateRange())
            {
                return;
            }

            // Other view models skip the log but still close the dialog.
            if (paramView.DataContext is DataSeriesParamsViewModel vm)
            {
                LogController.PrintDebug(
                    $"[INSTRUMENT-PARAMS] Accepted range mode={vm.SelectedTimeFrameBase} " +
                    $"start={vm.PeriodStart:yyyy-MM-dd HH:mm:ss} " +
                    $"end={vm.PeriodEnd:yyyy-MM-dd HH:mm:ss}");
            }

            DialogResult = true;
        }
    }
}
