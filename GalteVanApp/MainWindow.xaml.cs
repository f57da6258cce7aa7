using System.Windows;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.HistoricalTickData;
using GalteVan.Core.ResearchLab;
using GalteVan.Core.Services;
using Newtonsoft.Json;

namespace GalteVan
{
    /// <summary>
    /// The main window: the menu that reaches the program's windows and the log list.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            LogList.ItemsSource = LogController.Instance.LogList;
        }

        /// <summary>
        /// Imports a tick file (symbol from its name) into the stored historical data, with minute
        /// and day bars made from its ticks; the importer's progress goes to the log.
        /// </summary>
        private async void ImportTickFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Tick files (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != true)
                return;

            var backtest = Session.Instance.EnsureBacktestConnection();
            var importer = new HistoricalTickDataImporter();
            importer.RaiseMessageEvent += (_, args) => LogController.Print($"{args.Message} {args.SubMessage}", false);
            try
            {
                await importer.ImportTickDataAutoAsync(dialog.FileName, "Historical Data", backtest.DataProviderId, backtest.Id, generateMinuteBars: true, generateDayBars: true);
            }
            catch (Exception exc)
            {
                LogController.Print($"Tick import failed: {exc.Message}");
            }
        }

        /// <summary>
        /// Backtests a strategy over stored data and exports its trades.
        /// </summary>
        private void Backtest_Click(object sender, RoutedEventArgs e)
        {
            new BacktestWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Runs the Research Lab tool named in the menu item's Tag through the command bridge (as
        /// Rion calls it) and writes its answer to the log.
        /// </summary>
        private void ResearchTool_Click(object sender, RoutedEventArgs e)
        {
            var tool = (string)((FrameworkElement)sender).Tag;
            var result = new ResearchLabCommandBridge().Execute(tool, null);
            LogController.Print(result.Success
                ? $"{tool}: {JsonConvert.SerializeObject(result.Data)}"
                : $"{tool} failed: {result.Error}");
        }

        /// <summary>
        /// The machine, runtime and render facts a support request needs (remote session, WPF render tier).
        /// </summary>
        private void SupportInfo_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, ChartRenderEnvironmentService.FormatSupportLines()), "Support info");
        }
    }
}
