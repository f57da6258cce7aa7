/*
 * Lets the user pick a compiled strategy, a commission model and a fill model, runs the strategy
 * through BacktestRunner on minute bars of a symbol between two dates, and prints the audit
 * report. The run's trades and strategy name are kept in fields so the export button can later
 * write them through TradeExportWriter. All input is validated before anything is created, and the
 * run button stays disabled while a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataCalc.Backtesting;
using GalteVan.Core.DataCalc.BuiltIns;
using GalteVan.Core.DataCalc.Commissions;
using GalteVan.Core.DataCalc.Performance;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.ViewModels.DataSeries;
using GalteVan.Model.Model;

namespace GalteVan
{
    /// <summary>
    /// Backtests a loaded strategy over the backtest connection's stored minute bars of a symbol,
    /// shows its audit summary and exports its trades as CSV.
    /// </summary>
    public partial class BacktestWindow : Window
    {
        /// <summary>
        /// Empty until a run finishes; a failed run leaves the previous run's trades and name in
        /// place.
        /// </summary>
        private IReadOnlyList<ITrade> _trades = Array.Empty<ITrade>();
        private string _strategyName;

        public BacktestWindow()
        {
            InitializeComponent();
            StrategyBox.ItemsSource = CustomScriptCompiler.GetLoadedTypes<StrategyBase>();
            CommissionBox.ItemsSource = CustomScriptCompiler.GetLoadedTypes<Commission>();
            // NoCommission is preselected, so a run made without a choice still gets a commission
            // instance.
            CommissionBox.SelectedItem = typeof(NoCommission);
            FillModelBox.ItemsSource = Enum.GetValues<HistoricalFillModel>();
            FillModelBox.SelectedIndex = 0;
            StartPicker.SelectedDate = DateTime.Today.AddDays(-7);
            EndPicker.SelectedDate = DateTime.Today;
        }

        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            // Every field must parse before a run starts: minutes must be a whole number of at
            // least 1, and the capital is read in the current culture, so a user whose decimal
            // separator is a comma types 1000,5.
            if (StrategyBox.SelectedItem is not Type strategyType || string.IsNullOrWhiteSpace(SymbolBox.Text) ||
                StartPicker.SelectedDate is not DateTime start || EndPicker.SelectedDate is not DateTime end ||
                !int.TryParse(MinutesBox.Text, out var minutes) || minutes < 1 ||
                !double.TryParse(CapitalBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var capital))
            {
                ResultText.Text = "Pick a strategy and enter a symbol, whole minutes, the dates and a starting capital.";
                return;
            }

            // An empty amount is valid and keeps the commission's own default; only non-empty text
            // that fails to parse is refused, and it is refused before the run button is touched.
            if (!string.IsNullOrWhiteSpace(CommissionAmountBox.Text) && !double.TryParse(CommissionAmountBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out _))
            {
                ResultText.Text = "Enter the commission amount as a number, or leave it empty for the commission's default.";
                return;
            }

            // Disabling the button stops a second click from starting an overlapping run, and
            // finally re-enables it even when the run throws.
            RunButton.IsEnabled = false;
            try
            {
                var symbol = SymbolBox.Text.Trim();
                // When the session knows no instrument for the symbol, a bare Instrument carrying
                // only the symbol is used instead.
                var parameters = new DataSeriesParamsViewModel
                {
                    Symbol = symbol,
                    Instrument = await Session.Instance.GetInstrument(symbol) ?? new Instrument { Symbol = symbol },
                    DataSeriesType = DataSeriesType.Minute,
                    DataSeriesValue = minutes,
                    HistoricalFillModel = (HistoricalFillModel)FillModelBox.SelectedItem
                };
                // Activator.CreateInstance needs a public parameterless constructor on the chosen
                // type.
                var strategy = (StrategyBase)Activator.CreateInstance(strategyType);
                var commission = CommissionBox.SelectedItem is Type commissionType ? (Commission)Activator.CreateInstance(commissionType) : null;
                // The commissions of the custom project keep their amount in a Commission property;
                // an empty amount keeps the commission's default.
                if (commission != null && double.TryParse(CommissionAmountBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var amount))
                    commission.GetType().GetProperty("Commission")?.SetValue(commission, amount);
                var runner = new BacktestRunner { StartingCapital = capital, Commission = commission };
                runner.RaiseMessageEvent += (_, args) => LogController.Print($"{args.Message} {args.SubMessage}", false);
                var result = await runner.RunAsync(strategy, parameters, start, end);

                _trades = result.Trades;
                _strategyName = strategy.DisplayName;
                var report = StrategyAuditReportBuilder.FromStrategy("Backtest", strategy, result.Trades);
                // The lines shown are the report's summary, the data's loaded-data warning, then
                // the failures and the warnings, with blank or null entries dropped.
                ResultText.Text = string.Join(Environment.NewLine, new[] { report.Summary, result.Data.LoadedDataWarning }
                    .Concat(report.Failures).Concat(report.Warnings).Where(line => !string.IsNullOrWhiteSpace(line)));
                ExportButton.IsEnabled = _trades.Count > 0;
            }
            catch (Exception exception)
            {
                ResultText.Text = $"The backtest failed: {exception.Message}";
            }
            finally
            {
                RunButton.IsEnabled = true;
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Folder for the trades file" };
            if (dialog.ShowDialog(this) != true)
                return;

            var path = TradeExportWriter.Write(dialog.FolderName, _strategyName, _trades, DateTime.Now);
            LogController.Print($"Trades exported to {path}", false);
        }
    }
}
