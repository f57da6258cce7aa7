using System.Windows;
using GalteVan.Core.Enums;
using GalteVan.Core.UI.Windows;
using GalteVan.Core.ViewModels.DataSeries;

namespace GalteVan
{
    public partial class MainWindow
    {
        /// <summary>
        /// A new chart on the connection clicked in the list (the playback connection replays the
        /// stored data of the instrument picked, whichever connection stored it).
        /// </summary>
        private async void NewChartOnConnection_Click(object sender, RoutedEventArgs e)
        {
            var connection = ConnectionOf(sender);
            if (connection == null)
                return;

            var chartParams = new ChartParamsViewModel();
            chartParams.DataSeriesParams.SelectedTimeFrameBase = TimeFrameBase.CustomRange;
            await OpenChartAfter(new InstrumentParamWindow(chartParams), chartParams, connection);
        }
    }
}
