using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalteVan.Chart.Controls;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.CustomProperties.Editors;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.UI;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.HistoricalTickData;
using GalteVan.Core.DataProviders.Hyperliquid;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Playback;
using GalteVan.Core.Enums;
using GalteVan.Core.Helpers;
using GalteVan.Core.Managers;
using GalteVan.Core.ResearchLab;
using GalteVan.Core.Services;
using GalteVan.Core.TradeCopier;
using GalteVan.Core.UI.Windows;
using GalteVan.Core.UI.Windows.Presets;
using GalteVan.Core.ViewModels.DataSeries;
using GalteVan.Core.ViewModels.Instruments;
using GalteVan.Model.Model;
using MahApps.Metro.Controls;
using Newtonsoft.Json;

namespace GalteVan
{
    /// <summary>
    /// The main window: the menu that reaches the program's windows, the configured connections
    /// (connect, disconnect, search their instruments) and the log list (copy, clear).
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private ChartParamsViewModel _lastChartParams;
        private readonly TradeCopierRunner _tradeCopiers = new TradeCopierRunner();

        public MainWindow()
        {
            InitializeComponent();
            LogList.ItemsSource = LogController.Instance.LogList;
            LogList.DataContext = LogController.Instance;
            ConnectionList.ItemsSource = Session.Instance.ConfiguredConnections;
            Session.Instance.EnsurePlaybackConnection();
            SourceInitialized += (_, _) => WindowBackdropHelper.ApplyBackdropWithFallback(this);
        }

        /// <summary>
        /// Imports a tick file (symbol from its name) into the stored historical data, with minute
        /// and day bars made from its ticks; the importer's progress goes to the log.
        /// </summary>
        /// <summary>
        /// Probes the Hyperliquid archive bucket (requester-pays: AWS credentials are needed) and
        /// logs whether it can be read.
        /// </summary>
        private async void HyperliquidArchiveTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await new GalteVan.Core.DataProviders.Hyperliquid.Archive.HyperliquidArchiveCandleBuilder().TestArchiveAccessAsync();
                LogController.Print("Hyperliquid archive is readable.");
            }
            catch (Exception exc)
            {
                LogController.Print($"Hyperliquid archive test failed: {exc.Message}");
            }
        }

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
        /// Runs the Research Lab tool named in the menu item's Tag through the window's command bridge
        /// (as Rion calls it) and writes its answer to the log.
        /// </summary>
        private void ResearchTool_Click(object sender, RoutedEventArgs e)
        {
            _researchLab.ExecuteToLog((string)((FrameworkElement)sender).Tag, null);
        }

        /// <summary>
        /// Recompiles the custom-script project off the UI thread and loads it, as at start-up;
        /// errors go to the log.
        /// </summary>
        private async void CompileCustomScripts_Click(object sender, RoutedEventArgs e)
        {
            await Task.Run(() => CustomScriptCompiler.CompileAsync(SystemOptions.Instance.CstPrjPath, SystemOptions.Instance.CstPrjDllPath));
        }

        /// <summary>
        /// The machine, runtime and render facts a support request needs (remote session, WPF render tier).
        /// </summary>
        private void SupportInfo_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, ChartRenderEnvironmentService.FormatSupportLines()), "Support info");
        }

        private static ConnectionBase ConnectionOf(object sender) => (sender as FrameworkElement)?.DataContext as ConnectionBase;

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            var connection = ConnectionOf(sender);
            if (connection == null)
                return;

            try
            {
                await connection.ConnectAsync();
            }
            catch (Exception exc)
            {
                await DialogHelper.ShowError($"{connection.Name} could not connect: {exc.Message}");
            }
        }

        private async void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            var connection = ConnectionOf(sender);
            if (connection == null || !await DialogHelper.ShowConfirmation($"Disconnect {connection.Name}?"))
                return;

            await connection.DisconnectAsync();
        }

        /// <summary>
        /// The connection's instrument search; instruments it adds are stored for the connection
        /// (one row per contract), so the chart's instrument selector offers them. A connection
        /// that has none (Tradovate, O1Exchange and Jupiter refuse to make one) says so.
        /// </summary>
        private async void Instruments_Click(object sender, RoutedEventArgs e)
        {
            var connection = ConnectionOf(sender);
            IInstrumentManager manager;
            try
            {
                manager = connection?.CreateInstrumentManager();
            }
            catch (NotSupportedException)
            {
                manager = null;
            }

            if (manager == null)
            {
                await DialogHelper.ShowMessage($"{connection?.Name} has no instrument search.");
                return;
            }

            manager.InstrumentsAddedEvent += Session.Instance.StoreInstruments;
            var window = new MetroWindow
            {
                Title = $"{connection.Name} instruments",
                Owner = this,
                Width = 800,
                Height = 500,
                Content = InstrumentsViewOf(connection, manager)
            };
            window.Closed += (_, _) => manager.InstrumentsAddedEvent -= Session.Instance.StoreInstruments;
            window.Show();
        }

        /// <summary>
        /// The chart parameters of a new chart: the instrument picked in the instrument parameters
        /// window and the calendar range entered there; the chart opens on them.
        /// </summary>
        private async void NewChart_Click(object sender, RoutedEventArgs e)
        {
            var chartParams = new ChartParamsViewModel();
            chartParams.DataSeriesParams.SelectedTimeFrameBase = TimeFrameBase.CustomRange;
            await OpenChartAfter(new InstrumentParamWindow(chartParams), chartParams);
        }

        /// <summary>
        /// The last chart's instrument and range, edited on a copy; a chart opens on the result.
        /// </summary>
        private async void ChartParameters_Click(object sender, RoutedEventArgs e)
        {
            if (_lastChartParams == null)
            {
                await DialogHelper.ShowWarning("Open a chart first.");
                return;
            }

            var chartParams = new ChartParamsViewModel { DataSeriesParams = (DataSeriesParamsViewModel)_lastChartParams.DataSeriesParams.Clone() };
            await OpenChartAfter(new InstrumentParamWindow(chartParams), chartParams);
        }

        /// <summary>
        /// The last chart's data series, edited on a copy in the data-series window; a chart opens
        /// on the result.
        /// </summary>
        private async void DataSeriesParameters_Click(object sender, RoutedEventArgs e)
        {
            if (_lastChartParams == null)
            {
                await DialogHelper.ShowWarning("Open a chart first.");
                return;
            }

            var chartParams = new ChartParamsViewModel { DataSeriesParams = (DataSeriesParamsViewModel)_lastChartParams.DataSeriesParams.Clone() };
            await OpenChartAfter(new DataSeriesParamWindow(chartParams.DataSeriesParams) { Title = "Data series" }, chartParams);
        }

        /// <summary>
        /// Shows the parameters window; on OK the instrument is resolved through the session (an
        /// empty pick is refused) and the chart opens.
        /// </summary>
        private async Task OpenChartAfter(Window parametersWindow, ChartParamsViewModel chartParams, ConnectionBase connection = null)
        {
            parametersWindow.Owner = this;
            if (parametersWindow.ShowDialog() != true)
                return;

            try
            {
                await DataSeriesInstrumentResolver.ResolveRequiredAsync(chartParams.DataSeriesParams);
            }
            catch (InvalidOperationException exc)
            {
                await DialogHelper.ShowError(exc.Message);
                return;
            }

            _lastChartParams = chartParams;
            await OpenChart(chartParams, connection);
        }

        /// <summary>
        /// The chart is on the given connection, else on the instrument's. Bars come from that
        /// connection when it serves history (a week or month chart's from the open of the bar its
        /// start falls in); the chart's context is calculated over them before
        /// the chart opens. A connection that has no data (its Client refuses, as Tradovate's,
        /// O1Exchange's and Jupiter's do) says so and no chart opens.
        /// </summary>
        private async Task OpenChart(ChartParamsViewModel chartParams, ConnectionBase connection = null)
        {
            var parameters = chartParams.DataSeriesParams;
            connection ??= Session.Instance.GetConnection(parameters.Instrument.ConnectionId) as ConnectionBase;
            try
            {
                _ = connection?.Client;
            }
            catch (NotSupportedException)
            {
                await DialogHelper.ShowMessage($"{connection.Name} has no data.");
                return;
            }

            var context = new DataCalcContext(parameters, connection);
            if (connection is IDataProvider provider && connection.Client != null)
            {
                var progress = await DialogHelper.ShowProgress($"Loading {parameters.DataSeriesName}...");
                try
                {
                    var request = connection.Client.GetHistoricalDataRequest(parameters, HistoricalDataManager.RangeStart(parameters, parameters.PeriodStart), parameters.PeriodEnd);
                    var candles = await provider.GetHistoricalData(request);
                    context.LoadCandles(candles.Select(Session.MapHistoricalCandle));
                }
                catch (Exception exc)
                {
                    LogController.Print($"Bars of {parameters.DataSeriesName} could not be loaded: {exc.Message}");
                }
                finally
                {
                    if (progress != null)
                        await progress.CloseAsync();
                }
            }

            context.Calculate();
            new ChartWindow(context) { Owner = this }.Show();
        }

        /// <summary>
        /// Names the last chart's parameters and stores them as a chart preset.
        /// </summary>
        private async void SaveChartPreset_Click(object sender, RoutedEventArgs e)
        {
            if (_lastChartParams == null)
            {
                await DialogHelper.ShowWarning("Open a chart first.");
                return;
            }

            if (new PresetNameWindow(_lastChartParams) { Owner = this }.ShowDialog() != true || string.IsNullOrWhiteSpace(_lastChartParams.PresetName))
                return;

            using var context = Session.Instance.DbContextFactory.GetContext();
            context.Presets.Add(new Preset
            {
                Name = _lastChartParams.PresetName,
                Guid = Guid.NewGuid().ToString(),
                Type = (int)PresetType.Chart,
                Data = JsonHelper.ToJson(_lastChartParams.DataSeriesParams)
            });
            context.SaveChanges();
            LogController.Print($"Chart preset {_lastChartParams.PresetName} saved.");
        }

        private async void InstrumentDetails_Click(object sender, RoutedEventArgs e)
        {
            var symbol = await DialogHelper.ShowInput("Instrument symbol", "Instrument details");
            if (string.IsNullOrWhiteSpace(symbol))
                return;

            var instrument = await Session.Instance.GetInstrument(symbol);
            if (instrument == null)
            {
                await DialogHelper.ShowWarning($"Instrument {symbol} is not known.");
                return;
            }

            new InstrumentWindow(new InstrumentViewModel(instrument)) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// One entry per loaded strategy, opening its optimizer parameters.
        /// </summary>
        private void OptimizerParametersMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            OptimizerParametersMenu.Items.Clear();
            foreach (var strategy in Session.Instance.Strategies.OfType<StrategyBase>())
            {
                var item = new MenuItem { Header = strategy.DisplayName };
                item.Click += (_, _) => new OptimizerParametersWindow(strategy.Optimizer) { Owner = this }.ShowDialog();
                OptimizerParametersMenu.Items.Add(item);
            }

            if (OptimizerParametersMenu.Items.Count == 0)
                OptimizerParametersMenu.Items.Add(new MenuItem { Header = "(no strategy loaded)", IsEnabled = false });
        }

        /// <summary>
        /// One entry per stored copier configuration, checked while its copier runs; a click starts
        /// it (its accounts must be connected) or stops it. Then the running copiers' controls and
        /// the import / export of configurations.
        /// </summary>
        private void TradeCopierMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            TradeCopierMenu.Items.Clear();
            foreach (var config in TradeCopierConfigurationManager.Instance.GetAllConfigurations())
            {
                var item = new MenuItem { Header = config.Name, IsChecked = _tradeCopiers.GetRunning(config.Id) != null };
                item.Click += (_, _) => _tradeCopiers.Toggle(config);
                TradeCopierMenu.Items.Add(item);
            }

            if (TradeCopierMenu.Items.Count == 0)
                TradeCopierMenu.Items.Add(new MenuItem { Header = "(no copier configuration)", IsEnabled = false });
            AddTradeCopierControls();
        }

        /// <summary>
        /// The date is picked on a copy of the session's playback moment (now when it has none);
        /// the playback connection then goes to it, so the charts on it advance.
        /// </summary>
        private void GoToDate_Click(object sender, RoutedEventArgs e)
        {
            var playback = Session.Instance.EnsurePlaybackConnection();
            var target = new Playback { CurrentDate = playback.Playback.CurrentDate == default ? DateTime.Now : playback.Playback.CurrentDate };
            if (new GoToDateWindow(target) { Owner = this }.ShowDialog() != true)
                return;

            playback.GoToDate(target.CurrentDate);
            LogController.Print($"Playback moved to {playback.Playback.CurrentDate:yyyy-MM-dd HH:mm:ss}.");
        }

        /// <summary>
        /// Hyperliquid > Connect wallet for the Hyperliquid connection selected in the list: the
        /// window shows the flow's pairing URI and each step of the flow.
        /// </summary>
        private async void HyperliquidWallet_Click(object sender, RoutedEventArgs e)
        {
            if (await SelectedHyperliquid() is not { } connection)
                return;

            var flow = new HyperliquidWalletConnectFlow(connection);
            var window = new HyperliquidWalletConnectWindow(flow.PairingUri, flow.NetworkName, HyperliquidSettings.IsBuilderConfigured) { Owner = this };
            window.Show();
            if (await flow.ConnectAsync(window))
                LogController.Print($"{connection.Name}: wallet connected for trading.");
        }

        /// <summary>
        /// Hyperliquid > Deposit USDC for the Hyperliquid connection selected in the list: the
        /// amount, then the deposit window pairs with the wallet and follows the transfer.
        /// </summary>
        private async void HyperliquidDeposit_Click(object sender, RoutedEventArgs e)
        {
            if (await SelectedHyperliquid() is not { } connection || !HyperliquidDepositAmountWindow.TryPrompt(this, 5m, out var amount))
                return;

            var flow = new HyperliquidWalletConnectFlow(connection);
            var window = new HyperliquidWalletConnectWindow(flow.PairingUri, flow.NetworkName, HyperliquidSettings.IsBuilderConfigured, "deposit") { Owner = this };
            window.Show();
            if (await flow.DepositAsync(window, amount) is { } deposit)
                LogController.Print($"{connection.Name}: deposit of {deposit.Amount} USDC submitted ({deposit.TxHash}).");
        }

        private async Task<Hyperliquid> SelectedHyperliquid()
        {
            if (ConnectionList.SelectedItem is Hyperliquid connection)
                return connection;

            await DialogHelper.ShowError("Select a Hyperliquid connection in the list first.");
            return null;
        }
    }
}
