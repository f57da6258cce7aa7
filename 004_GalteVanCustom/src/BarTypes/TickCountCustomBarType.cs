/*
 * Groups market ticks into bars of a fixed count, set by DataSeriesValue. The current candle, the
 * published flag and the tick counter move together: they start at the first tick of a bar and are
 * cleared once the count is reached. Base bars are turned into ticks, so both inputs follow the
 * same path.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using System;
using System.Collections.Generic;

namespace GalteVan.Custom.BarTypes;

public abstract class TickCountCustomBarType : CustomBarType
{
    private int _ticksPerBar = 1;
    private Candle? _current;
    private bool _published;
    private int _tickCount;

    public override BarBuilderMetadata Metadata { get; } = new()
    {
        BuiltFrom = DataSeriesType.Tick,
        SourceRequirement = BarSourceRequirement.MarketTick,
        IsTimeBased = false,
        IsIntraday = true,
        SupportsRemoveLastBar = true,
        DefaultDaysToLoad = 5,
        DefaultChartStyle = "Candlestick",
        UsesDataSeriesValueAsBarValue = true,
        DefaultDataSeriesValue = 1
    };

    public override void Reset(BarBuilderContext context)
    {
        _ticksPerBar = Math.Max(1, context?.DataSeriesParams?.DataSeriesValue ?? 1);
        _current = null;
        _published = false;
        _tickCount = 0;
    }

    public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        // Each base bar counts as a single tick toward the bar size.
        return candle is null ? [] : ProcessTick(MarketTick.FromCandle(candle));
    }

    public override IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
    {
        if (tick is null || !CustomBarTypeCandles.IsValidPrice(tick.Price))
            return [];

        var updates = new List<BarUpdate>();
        // The counter and flag are reset along with the new candle, so a bar always starts
        // counting from zero.
        if (_current is null)
        {
            _current = CustomBarTypeCandles.Create(tick.Time, tick.Price, false);
            _published = false;
            _tickCount = 0;
        }

        CustomBarTypeCandles.UpdateWithTick(_current, tick);
        _tickCount++;
        updates.Add(_published
            ? BarUpdate.UpdateLast(CustomBarTypeCandles.Clone(_current, false))
            : BarUpdate.Add(CustomBarTypeCandles.Clone(_current, false)));
        _published = true;

        // On the closing tick the update just queued is replaced by the final bar (an Add when this
        // tick opened it, a ReplaceLast otherwise), so one tick never produces both an update and a
        // separate close.
        if (_tickCount >= _ticksPerBar)
        {
            updates[^1] = updates[^1].Type == BarUpdateType.Add
                ? BarUpdate.Add(CustomBarTypeCandles.Clone(_current, true))
                : BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, true));
            _current = null;
            _published = false;
            _tickCount = 0;
        }

        return updates;
    }

    /// <summary>
    /// A bar closed by its count has already cleared the candle, so only a partial bar is re-sent
    /// here as final.
    /// </summary>
    public override IReadOnlyList<BarUpdate> Flush()
    {
        return _current is not null && _published
            ? [BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, true))]
            : [];
    }
}
