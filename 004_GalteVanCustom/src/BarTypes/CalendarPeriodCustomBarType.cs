/*
 * Turns base bars into one candle per calendar period, where the period of each incoming bar is
 * whatever start time the constructor's delegate returns for that bar's time. A new period opens
 * an Add update. Each further bar in the same period is merged in and republished as UpdateLast.
 * When the period changes, the old bar is finalized with ReplaceLast before the next one is added.
 * Reset must run before reuse, because the current candle, its period key and the published flag
 * carry state from call to call.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using System;
using System.Collections.Generic;

namespace GalteVan.Custom.BarTypes;

public abstract class CalendarPeriodCustomBarType : CustomBarType
{
    private readonly BarBuilderMetadata _metadata;
    private readonly Func<DateTime, DateTime> _getPeriodStart;
    private Candle? _current;
    private DateTime _currentPeriod;
    private bool _published;

    /// <summary>
    /// getPeriodStart decides grouping: two bars whose times map to the same returned value land in
    /// one candle. Only Day, Week and Month sources are marked as not intraday.
    /// </summary>
    protected CalendarPeriodCustomBarType(
        DataSeriesType builtFrom,
        Func<DateTime, DateTime> getPeriodStart,
        int defaultDaysToLoad)
    {
        _getPeriodStart = getPeriodStart;
        _metadata = new BarBuilderMetadata
        {
            BuiltFrom = builtFrom,
            SourceRequirement = BarSourceRequirement.BaseBar,
            IsTimeBased = true,
            IsIntraday = builtFrom is not DataSeriesType.Day and not DataSeriesType.Week and not DataSeriesType.Month,
            SupportsRemoveLastBar = true,
            DefaultDaysToLoad = defaultDaysToLoad,
            DefaultChartStyle = "Candlestick"
        };
    }

    public override BarBuilderMetadata Metadata => _metadata;

    public override void Reset(BarBuilderContext context)
    {
        _current = null;
        _currentPeriod = default;
        _published = false;
    }

    public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        // Bars whose close fails the price check are dropped without touching state, so they
        // neither extend nor end a period.
        if (candle is null || !CustomBarTypeCandles.IsValidPrice(candle.C))
            return [];

        var updates = new List<BarUpdate>();
        var period = _getPeriodStart(candle.t);
        if (_current is null)
        {
            StartPeriod(period, candle);
            if (_current is null)
                return updates;
            updates.Add(BarUpdate.Add(CustomBarTypeCandles.Clone(_current, false)));
            _published = true;
            return updates;
        }

        // Example: three bars map to the same period start, then a fourth maps to a later one. The
        // first three emit Add, UpdateLast and UpdateLast. The fourth emits ReplaceLast for the
        // finished bar, then Add for the new one.
        if (period != _currentPeriod)
        {
            if (_published)
                updates.Add(BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, true)));
            StartPeriod(period, candle);
            if (_current is null)
                return updates;
            updates.Add(BarUpdate.Add(CustomBarTypeCandles.Clone(_current, false)));
            _published = true;
            return updates;
        }

        CustomBarTypeCandles.UpdateWithCandle(_current, candle);
        updates.Add(BarUpdate.UpdateLast(CustomBarTypeCandles.Clone(_current, false)));
        return updates;
    }

    /// <summary>
    /// Re-sends the open bar as final, and only when it has already been published, so an empty
    /// builder yields nothing.
    /// </summary>
    public override IReadOnlyList<BarUpdate> Flush()
    {
        return _current is not null && _published
            ? [BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, true))]
            : [];
    }

    private void StartPeriod(DateTime period, ICandle candle)
    {
        _currentPeriod = period;
        _current = CustomBarTypeCandles.Clone(candle, false);
        _current.t = period;
        // The candle's time is moved to the period start, while its close time keeps the source
        // bar's close time, or its open time when none is set.
        _current.ct = candle.ct == default ? candle.t : candle.ct;
    }
}
