using System;
using GalteVan.Core.Enums;
using GalteVan.Core.ViewModels.DataSeries;

namespace GalteVan.Core.DataCalc.Backtesting;

/// <summary>
/// Separates the user's selected evaluation period from the wider historical
/// warmup period that Data Calc needs to build indicator state.
/// </summary>
public sealed class BacktestDataRangePlan
{
    public const int FuturesIndicatorWarmupCalendarDays = 30;
    /// <summary>
    /// Session start is later in the day than session end because a session runs overnight, from
    /// 18:00 on the previous day to 17:00.
    /// </summary>
    private static readonly TimeSpan FuturesTradingSessionStart = TimeSpan.FromHours(18);
    private static readonly TimeSpan FuturesTradingSessionEnd = TimeSpan.FromHours(17);

    private BacktestDataRangePlan(
        DateTime requestedStart,
        DateTime requestedEnd,
        DateTime evaluationStart,
        DateTime evaluationEnd,
        DateTime historicalLoadStart,
        DateTime historicalLoadEnd)
    {
        RequestedStart = requestedStart;
        RequestedEnd = requestedEnd;
        EvaluationStart = evaluationStart;
        EvaluationEnd = evaluationEnd;
        HistoricalLoadStart = historicalLoadStart;
        HistoricalLoadEnd = historicalLoadEnd;
    }

    public DateTime RequestedStart { get; }
    public DateTime RequestedEnd { get; }
    public DateTime EvaluationStart { get; }
    public DateTime EvaluationEnd { get; }
    public DateTime HistoricalLoadStart { get; }
    public DateTime HistoricalLoadEnd { get; }

    public static BacktestDataRangePlan Create(
        DataSeriesParamsViewModel parameters,
        DateTime requestedStart,
        DateTime requestedEnd)
    {
        if (parameters is null)
        {
            throw new ArgumentNullException(nameof(parameters));
        }

        return Create(requestedStart, requestedEnd, parameters.IsStandardFuturesInstrument);
    }

    public static BacktestDataRangePlan Create(
        DateTime requestedStart,
        DateTime requestedEnd,
        bool isStandardFuturesInstrument)
    {
        // Requested dates are normalised first; for futures only their calendar dates are used
        // after that.
        var normalized = DataSeriesParamsViewModel.NormalizeInclusiveCalendarRange(requestedStart, requestedEnd);
        DateTime evaluationStart = normalized.StartUtc;
        DateTime evaluationEnd = normalized.EndUtc;

        if (isStandardFuturesInstrument)
        {
            // Futures dates identify their trading session, which starts at
            // 18:00 UTC on the previous day and ends at 17:00 UTC.
            evaluationStart = normalized.StartUtc.Date.AddDays(-1).Add(FuturesTradingSessionStart);
            evaluationEnd = normalized.EndUtc.Date.Add(FuturesTradingSessionEnd);
        }

        // Only futures get the 30 calendar days of warmup history; other instruments load from the
        // evaluation start.
        DateTime historicalLoadStart = isStandardFuturesInstrument
            ? evaluationStart.AddDays(-FuturesIndicatorWarmupCalendarDays)
            : evaluationStart;

        return new BacktestDataRangePlan(
            normalized.StartUtc,
            normalized.EndUtc,
            evaluationStart,
            evaluationEnd,
            historicalLoadStart,
            evaluationEnd);
    }

    /// <summary>
    /// Clones the user-facing parameters and selects the expanded historical
    /// range without changing the instrument/timeframe the user selected.
    /// </summary>
    public DataSeriesParamsViewModel CreateExecutionParameters(DataSeriesParamsViewModel source)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        var executionParameters = (DataSeriesParamsViewModel)source.Clone();
        // Switching to a custom range is needed so that PeriodStart and PeriodEnd take effect
        // rather than a preset timeframe.
        executionParameters.SelectedTimeFrameBase = TimeFrameBase.CustomRange;
        executionParameters.PeriodStart = HistoricalLoadStart;
        executionParameters.PeriodEnd = HistoricalLoadEnd;
        return executionParameters;
    }

    /// <summary>
    /// Configures Data Calc to compute indicators over the warmup range while
    /// allowing trades only inside the requested evaluation range.
    /// </summary>
    public void ApplyTo(DataCalcContext context)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        context.EvaluationStartDate = EvaluationStart;
        context.EvaluationEndDate = EvaluationEnd;
        // Trading state is reset at the evaluation start so activity from the warmup period does
        // not carry into the results.
        context.ResetTradingStateAtEvaluationStart = true;
        context.RestrictStrategyToEvaluationRange = true;
    }
}
