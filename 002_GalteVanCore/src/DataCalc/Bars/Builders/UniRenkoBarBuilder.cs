/*
 * Builds UniRenko bars by passing ticks and candles to a `UniRenkoProcessor` built from the
 * workspace's trend, reversal and open-offset tick counts. Historical candles produce Adds for
 * completed bricks only. Live ticks publish completed bricks followed by the brick still forming,
 * with `_currentPublished` choosing between Add, UpdateLast and ReplaceLast. `Flush` sends out the
 * open brick once it has seen more than one tick.
 */
using System.Collections.Generic;
using System.Linq;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataCalc.Bars.Builders;

public sealed class UniRenkoBarBuilder : IBarBuilder
{
    private UniRenkoProcessor? _processor;
    private bool _currentPublished;

    public BarType BarType => BarType.UniRenko;

    public BarBuilderMetadata Metadata { get; } = new()
    {
        BuiltFrom = DataSeriesType.Tick,
        SourceRequirement = BarSourceRequirement.TradeTicks,
        IsTimeBased = false,
        IsIntraday = true,
        SupportsRemoveLastBar = true,
        DefaultDaysToLoad = 5,
        DefaultChartStyle = "Candlestick"
    };

    public void Reset(BarBuilderContext context)
    {
        var parameters = context.DataSeriesParams;
        // Parameter values are passed on as given; 2/4/2 applies only when there are no parameters
        // at all.
        UniRenkoSettings settings = new()
        {
            TrendTicks = parameters?.RenkoTrendTicks ?? 2,
            ReversalTicks = parameters?.RenkoReversalTicks ?? 4,
            OpenOffsetTicks = parameters?.RenkoOpenOffsetTicks ?? 2,
            TickSize = context.TickSize
        };

        _processor = new UniRenkoProcessor(settings);
        _processor.Reset();
        _currentPublished = false;
    }

    public IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        EnsureProcessor();
        // Historical processing leaves `_currentPublished` alone and publishes no in-progress
        // brick.
        return _processor!.ProcessCandle(candle).Select(BarUpdate.Add).ToList();
    }

    public IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
    {
        EnsureProcessor();
        return PublishLiveUpdates(_processor!.ProcessTick(tick.Price, tick.Volume, tick.Time));
    }

    public IReadOnlyList<BarUpdate> Flush()
    {
        EnsureProcessor();
        UniRenkoCandle? candle = _processor!.GetCurrentBrick();
        // A brick that has only its opening tick is not flushed.
        if (candle is not null && candle.TickCount > 1 && !candle.IsClosed)
        {
            BarUpdate update = _currentPublished ? BarUpdate.UpdateLast(candle) : BarUpdate.Add(candle);
            _currentPublished = true;
            return [update];
        }

        return [];
    }

    private IReadOnlyList<BarUpdate> PublishLiveUpdates(IReadOnlyList<UniRenkoCandle>? completedBricks)
    {
        List<BarUpdate> updates = new();
        if (completedBricks is not null)
        {
            foreach (UniRenkoCandle candle in completedBricks)
            {
                // The first completed brick replaces the live brick already sent; after that the
                // flag is false, so later bricks are Adds.
                updates.Add(_currentPublished ? BarUpdate.ReplaceLast(candle) : BarUpdate.Add(candle));
                _currentPublished = false;
            }
        }

        UniRenkoCandle? current = _processor!.GetCurrentBrick();
        if (current is null || current.IsClosed)
        {
            return updates;
        }

        updates.Add(_currentPublished ? BarUpdate.UpdateLast(current) : BarUpdate.Add(current));
        _currentPublished = true;
        return updates;
    }

    private void EnsureProcessor()
    {
        if (_processor is null)
        {
            // Lazy setup for callers that process data before calling `Reset`; the processor is
            // then built from the 2/4/2 defaults.
            Reset(new BarBuilderContext(null));
        }
    }
}
