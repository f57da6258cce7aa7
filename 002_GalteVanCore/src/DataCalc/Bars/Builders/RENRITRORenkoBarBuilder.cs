/*
 * Builds RENRITRO Renko bars by passing ticks and candles to a `UniRenkoProcessor` whose trend,
 * reversal and open-offset tick counts depend on the instrument. `Reset` starts from per-symbol
 * defaults (NQ/MNQ, BTC, ETH, SOL or generic), lets positive workspace overrides win, and puts the
 * instrument defaults back when an override matches an older default set. During live ticks,
 * `_currentPublished` records whether the in-progress brick has already been sent. This lets
 * completed bricks replace it and later ticks update it in place rather than add duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Bars.Builders;

public sealed class RENRITRORenkoBarBuilder : IBarBuilder
{
    /// <summary>
    /// Null until `Reset` runs; `EnsureProcessor` creates it on first use if `Reset` was never
    /// called.
    /// </summary>
    private UniRenkoProcessor? _processor;
    /// <summary>
    /// True once the in-progress brick has gone out as an Add, so the next message for that brick
    /// must be `UpdateLast` or `ReplaceLast`.
    /// </summary>
    private bool _currentPublished;

    private const int DefaultTrendTicks = 5;
    private const int DefaultReversalTicks = 19;
    private const int DefaultOpenOffsetTicks = 7;

    public BarType BarType => BarType.RENRITRORenko;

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
        DataSeriesParams? parameters = context.DataSeriesParams;
        (int defaultTrendTicks, int defaultReversalTicks, int defaultOpenOffsetTicks) =
            ResolveDefaults(parameters);

        // The lifted comparison is false for null parameters, so a missing or non-positive
        // override falls back to the default; the open offset also accepts zero.
        int trendTicks = parameters?.RenkoTrendTicks > 0 ? parameters.RenkoTrendTicks : defaultTrendTicks;
        int reversalTicks = parameters?.RenkoReversalTicks > 0 ? parameters.RenkoReversalTicks : defaultReversalTicks;
        int openOffsetTicks = parameters?.RenkoOpenOffsetTicks >= 0 ? parameters.RenkoOpenOffsetTicks : defaultOpenOffsetTicks;

        // Older workspaces may already contain RENRITRO parameter overrides. Keep the new
        // instrument defaults authoritative whenever an old workspace still carries
        // the legacy UniRenko-looking defaults (5/19/7), or the previous 2/4/2
        // defaults from the first RENRITRO rollout.
        if (IsLegacyDefault(trendTicks, reversalTicks, openOffsetTicks) &&
            UsesInstrumentSpecificDefaults(parameters?.Instrument?.Symbol))
        {
            // For example, a BTC workspace still carrying 5/19/7 with a 0.01 price increment is
            // switched to 10000/30000/10000.
            trendTicks = defaultTrendTicks;
            reversalTicks = defaultReversalTicks;
            openOffsetTicks = defaultOpenOffsetTicks;
        }

        UniRenkoSettings settings = new()
        {
            TrendTicks = trendTicks,
            ReversalTicks = reversalTicks,
            OpenOffsetTicks = openOffsetTicks,
            TickSize = context.TickSize
        };

        // A new processor on every `Reset` drops any brick that was still forming.
        _processor = new UniRenkoProcessor(settings);
        _processor.Reset();
        _currentPublished = false;
    }

    public IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        EnsureProcessor();
        // Historical candles produce Adds only for the bricks the processor returns, and
        // `_currentPublished` is left as it is.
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
        // An open brick is flushed only after it has seen more than one tick.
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
                // The first completed brick takes the place of the in-progress brick the consumer
                // already shows; clearing the flag makes every further completed brick an Add.
                updates.Add(_currentPublished ? BarUpdate.ReplaceLast(candle) : BarUpdate.Add(candle));
                _currentPublished = false;
            }
        }

        UniRenkoCandle? current = _processor!.GetCurrentBrick();
        if (current is null || current.IsClosed)
        {
            return updates;
        }

        // The brick now forming goes out after the completed ones, so the consumer's last bar is
        // always the live brick.
        updates.Add(_currentPublished ? BarUpdate.UpdateLast(current) : BarUpdate.Add(current));
        _currentPublished = true;
        return updates;
    }

    private void EnsureProcessor()
    {
        if (_processor is null)
        {
            // A context built from null gives `Reset` no parameters, so the generic defaults are
            // used.
            Reset(new BarBuilderContext(null));
        }
    }

    private static (int TrendTicks, int ReversalTicks, int OpenOffsetTicks) ResolveDefaults(DataSeriesParams? dataSeriesParams)
    {
        // Trimmed and upper-cased here, so the `Contains` checks below match regardless of case.
        string symbol = dataSeriesParams?.Instrument?.Symbol?.Trim().ToUpperInvariant() ?? string.Empty;
        // Parsed from the instrument's price-increment text; an unparseable value gives 0, and
        // then even NQ falls back to the generic defaults.
        double tickSize = TryReadPriceIncrement(dataSeriesParams?.Instrument?.PriceIncrements);

        if (tickSize <= 0d)
        {
            return (DefaultTrendTicks, DefaultReversalTicks, DefaultOpenOffsetTicks);
        }

        // Makes CME futures on Nasdaq for NQ/MNQ
        // 1 tick is 0.25 points
        // 2.5 points trend is 10 ticks, 7.5 reversal is 30 ticks, and 2.5 open offset is 10 ticks.
        if (IsNasdaqFuturesSymbol(symbol))
        {
            return (10, 30, 10);
        }

        // Keep crypto defaults priced in instrument ticks:
        // BTC: $100 trend ($300 reversal), ETH: $10 trend ($30 reversal), SOL: $1 trend ($3 reversal).
        if (symbol.Contains("BTC"))
        {
            return PriceMovesToTicks(tickSize, 100d, 300d, 100d);
        }
        if (symbol.Contains("ETH"))
        {
            return PriceMovesToTicks(tickSize, 10d, 30d, 10d);
        }
        if (symbol.Contains("SOL"))
        {
            return PriceMovesToTicks(tickSize, 1d, 3d, 1d);
        }

        return (DefaultTrendTicks, DefaultReversalTicks, DefaultOpenOffsetTicks);
    }

    private static bool IsLegacyDefault(int trendTicks, int reversalTicks, int openOffsetTicks)
        => (trendTicks == 2 && reversalTicks == 4 && openOffsetTicks == 2) ||
           (trendTicks == DefaultTrendTicks && reversalTicks == DefaultReversalTicks && openOffsetTicks == DefaultOpenOffsetTicks);

    private static bool UsesInstrumentSpecificDefaults(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        string normalized = symbol.ToUpperInvariant();
        return IsNasdaqFuturesSymbol(normalized) ||
               normalized.Contains("BTC", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("ETH", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("SOL", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNasdaqFuturesSymbol(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        string normalized = symbol.Trim().ToUpperInvariant();
        return normalized.StartsWith("NQ", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("MNQ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns price moves into tick counts. With a 0.5 tick, BTC's 100/300/100 gives 200/600/200.
    /// Trend is at least 1, reversal is never below trend, and the offset is never negative.
    /// </summary>
    private static (int TrendTicks, int ReversalTicks, int OpenOffsetTicks) PriceMovesToTicks(double tickSize, double trendMove, double reversalMove, double openOffsetMove)
        => (
            Math.Max(1, (int)Math.Round(trendMove / tickSize, MidpointRounding.AwayFromZero)),
            Math.Max(
                Math.Max(1, (int)Math.Round(trendMove / tickSize, MidpointRounding.AwayFromZero)),
                (int)Math.Round(reversalMove / tickSize, MidpointRounding.AwayFromZero)),
            Math.Max(0, (int)Math.Round(openOffsetMove / tickSize, MidpointRounding.AwayFromZero))
        );

    /// <summary>
    /// Commas become dots before an invariant-culture parse, so "0,25" reads as 0.25; a failed
    /// parse returns 0.
    /// </summary>
    private static double TryReadPriceIncrement(string? value)
        => double.TryParse(
            (value ?? string.Empty).Replace(",", ".", StringComparison.Ordinal),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out double parsed) ? parsed : 0d;
}
