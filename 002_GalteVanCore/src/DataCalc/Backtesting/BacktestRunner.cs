using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc.Commissions;
using GalteVan.Core.DataCalc.Performance;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Messages;
using GalteVan.Core.ViewModels.DataSeries;

namespace GalteVan.Core.DataCalc.Backtesting;

/// <summary>
/// Backtests a strategy as the program runs it: the date plan widens the requested dates by the
/// warm-up, the historical data loader reads the backtest connection's stored data (cache first),
/// and the strategy is calculated over the bars while its working orders are filled on each bar
/// by the series' HistoricalFillModel. The run holds the strategy runtime (StrategyRunMode
/// Backtest) until it ends.
/// </summary>
public sealed class BacktestRunner
{
    /// <summary>
    /// The account's capital at the start; 0 runs without margin checks or liquidation.
    /// </summary>
    public double StartingCapital { get; set; }

    public BacktestMarginMode MarginMode { get; set; }

    /// <summary>
    /// Initial margin per futures contract where the instrument gives none.
    /// </summary>
    public double MarginPerContract { get; set; }

    /// <summary>
    /// Charged for each closed trade; none when null.
    /// </summary>
    public Commission Commission { get; set; }

    public event EventHandler<MessageEventArgs> RaiseMessageEvent;

    /// <summary>
    /// Runs the strategy over the dates start to end (calendar days, both included) of the series
    /// through the connection (the session's backtest connection when null).
    /// </summary>
    public async Task<BacktestResult> RunAsync(
        StrategyBase strategy,
        DataSeriesParamsViewModel parameters,
        DateTime start,
        DateTime end,
        IConnection connection = null,
        CancellationToken token = default)
    {
        if (strategy == null)
            throw new ArgumentNullException(nameof(strategy));

        if (!StrategyRunCoordinator.Instance.TryStart(this, StrategyRunMode.Backtest, strategy.DisplayName, out var lease, out var busy))
            throw new InvalidOperationException($"{busy.DisplayName} holds the strategy runtime ({busy.Mode}).");

        var terminalState = StrategyRunState.Failed;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lease.CancellationToken);
            var plan = BacktestDataRangePlan.Create(parameters, start, end);
            var execution = plan.CreateExecutionParameters(parameters);
            var context = new DataCalcContext(execution, connection ?? Session.Instance.EnsureBacktestConnection()) { AllowLive = false };
            plan.ApplyTo(context);

            var loader = new BacktestHistoricalDataLoader();
            loader.RaiseMessageEvent += ForwardMessage;
            var data = await loader.LoadAsync(new BacktestHistoricalDataRequest
            {
                DataCalcContext = context,
                DataSeriesParams = execution,
                PreferCachedHistoricalData = true
            }, linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();

            context.LoadCandles(data.RawCandles);
            var simulation = new BacktestSimulation(strategy, context, this);
            context.HistoricalBarOpening += simulation.FillOnBar;
            context.AddScript(strategy);
            await context.LoadPendingDataSeriesAsync(linked.Token).ConfigureAwait(false);
            RaiseMessageEvent?.Invoke(this, new MessageEventArgs($"Backtesting {strategy.DisplayName}", $"{context.Candles.Count:N0} bars"));
            context.Calculate();
            context.HistoricalBarOpening -= simulation.FillOnBar;

            terminalState = StrategyRunState.Stopped;
            return new BacktestResult(plan, data, context, simulation.Trades, simulation.Diagnostics);
        }
        finally
        {
            lease.Complete(terminalState);
        }
    }

    private void ForwardMessage(object sender, MessageEventArgs args) => RaiseMessageEvent?.Invoke(sender, args);
}

/// <summary>
/// What a backtest gave: the date plan, the loaded data, the context the strategy ran in, its
/// closed trades in exit order and the intrabar-ambiguity records.
/// </summary>
public sealed class BacktestResult
{
    internal BacktestResult(
        BacktestDataRangePlan plan,
        BacktestHistoricalDataResult data,
        DataCalcContext context,
        IReadOnlyList<ITrade> trades,
        IReadOnlyList<BacktestDiagnosticRecord> diagnostics)
    {
        Plan = plan;
        Data = data;
        Context = context;
        Trades = trades;
        Diagnostics = diagnostics;
    }

    public BacktestDataRangePlan Plan { get; }

    public BacktestHistoricalDataResult Data { get; }

    public DataCalcContext Context { get; }

    public IReadOnlyList<ITrade> Trades { get; }

    public IReadOnlyList<BacktestDiagnosticRecord> Diagnostics { get; }
}
