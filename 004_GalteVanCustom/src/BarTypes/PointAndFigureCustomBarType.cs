/*
 * Turns trade ticks, or base candles converted to ticks, into point-and-figure columns, each
 * emitted as a Candle. Reset must run first to set the box size (box ticks times tick size) and
 * the reversal count, and to clear state. ProcessTick keeps one open column in _current. The first
 * tick opens it, the column gets a direction once price moves one box from its open, and it then
 * grows in whole boxes. A move of the reversal count of boxes back from the close closes the
 * column and starts a new one at the old close.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds classic point-and-figure columns from trade ticks.
/// </summary>
public abstract class PointAndFigureCustomBarType : CustomBarType
{
    /// <summary>
    /// Price height of one box, set by Reset.
    /// </summary>
    private double _boxSize;
    private double _tickSize;
    /// <summary>
    /// Boxes against the column needed to reverse it; holds 3 until Reset runs.
    /// </summary>
    private int _reversalBoxes = 3;
    private Candle _current;
    /// <summary>
    /// Whether the open column has already been sent, which chooses between Add and UpdateLast.
    /// </summary>
    private bool _published;
    /// <summary>
    /// 0 until the first full box move, then +1 for a rising column and -1 for a falling one.
    /// </summary>
    private int _direction;

    public override BarBuilderMetadata Metadata { get; } = new()
    {
        BuiltFrom = DataSeriesType.Tick,
        SourceRequirement = BarSourceRequirement.TradeTicks,
        IsTimeBased = false,
        IsIntraday = true,
        SupportsRemoveLastBar = true,
        DefaultDaysToLoad = 5,
        DefaultChartStyle = "Candlestick",
        UsesDataSeriesValueAsBarValue = true,
        DefaultDataSeriesValue = 10
    };

    public override void Reset(BarBuilderContext context)
    {
        // A missing value gives 10 box ticks, and values below 1 are clamped to 1; for example 10
        // ticks at a 0.25 tick size make a 2.5 box.
        var boxTicks = Math.Max(1, context?.DataSeriesParams?.DataSeriesValue ?? 10);
        // A missing or non-positive tick size falls back to the default, so each box step moves the
        // close and the loops below end.
        var tickSize = context?.TickSize ?? 0.01;
        if (!(tickSize > 0))
            tickSize = 0.01;
        _boxSize = boxTicks * tickSize;
        _tickSize = tickSize;
        // The reversal count is read from the RenkoReversalTicks setting, with a minimum of 1.
        _reversalBoxes = Math.Max(1, context?.DataSeriesParams?.RenkoReversalTicks ?? 3);
        _current = null;
        _published = false;
        _direction = 0;
    }

    public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        return candle == null ? Array.Empty<BarUpdate>() : ProcessTick(MarketTick.FromCandle(candle));
    }

    public override IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
    {
        // Invalid ticks are dropped without touching any state.
        if (tick == null || !CustomBarTypeCandles.IsValidPrice(tick.Price))
            return Array.Empty<BarUpdate>();

        var updates = new List<BarUpdate>();
        // The first tick seeds a flat column and adds its volume; Publish then emits it as Add.
        if (_current == null)
        {
            _current = CustomBarTypeCandles.Create(tick.Time, tick.Price, closed: false);
            CustomBarTypeCandles.UpdateWithTick(_current, tick);
            Publish(updates);
            return updates;
        }

        if (_direction == 0)
        {
            var distance = tick.Price - _current.O;
            // The one-billionth-tick tolerance lets a move of exactly one box count despite float
            // error. With a 2.5 box, an open of 100 and a price of 102.5, the direction becomes
            // up.
            if (Math.Abs(distance) < _boxSize - _tickSize * 1e-9)
            {
                CustomBarTypeCandles.UpdateVolumeOnly(_current, tick);
                Publish(updates);
                return updates;
            }

            _direction = distance > 0 ? 1 : -1;
            ExtendColumn(tick);
            Publish(updates);
            return updates;
        }

        // Extension is tested before reversal, and a price between the two thresholds only adds
        // volume.
        if (CanExtend(tick.Price))
        {
            ExtendColumn(tick);
            Publish(updates);
            return updates;
        }

        if (!CanReverse(tick.Price))
        {
            CustomBarTypeCandles.UpdateVolumeOnly(_current, tick);
            Publish(updates);
            return updates;
        }

        // On reversal the old column is finalized with ReplaceLast and closed true. The new column
        // opens at the old close with the direction flipped. Example: a rising close of 110, a box
        // of 1 and 3 reversal boxes; a price of 107 starts a falling column at 110, which is
        // extended down to 107 and emitted with Add.
        updates.Add(BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, closed: true)));

        var previousPrice = _current.C;
        _direction *= -1;
        _current = CustomBarTypeCandles.Create(tick.Time, previousPrice, closed: false);
        _published = false;
        ExtendColumn(tick);
        updates.Add(BarUpdate.Add(CustomBarTypeCandles.Clone(_current)));
        _published = true;
        return updates;
    }

    public override IReadOnlyList<BarUpdate> Flush()
    {
        // Only a column that was already published is finalized; otherwise nothing is emitted.
        return _current != null && _published ? new[] { BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, closed: true)) } : Array.Empty<BarUpdate>();
    }

    private bool CanExtend(double price)
    {
        var current = _current;
        if (current == null)
            return false;

        // Unlike the first-move check, extension applies no float tolerance and needs a full box
        // beyond the current close.
        return _direction > 0
            ? price >= current.C + _boxSize
            : price <= current.C - _boxSize;
    }

    private bool CanReverse(double price)
    {
        var current = _current;
        if (current == null)
            return false;

        var reversalDistance = _boxSize * _reversalBoxes;
        return _direction > 0
            ? price <= current.C - reversalDistance
            : price >= current.C + reversalDistance;
    }

    private void ExtendColumn(MarketTick tick)
    {
        var current = _current;
        if (current == null)
            return;

        var close = current.C;
        if (_direction > 0)
        {
            // The close moves in whole boxes, so with a close of 100 and a box of 1, a price of
            // 103.7 gives a close of 103. The loop ends only because the box size is positive.
            while (tick.Price >= close + _boxSize)
                close += _boxSize;
        }
        else
        {
            while (tick.Price <= close - _boxSize)
                close -= _boxSize;
        }

        current.ct = tick.Time;
        current.C = close;
        // High and low follow box closes, not the raw tick extremes.
        current.H = Math.Max(current.H, close);
        current.L = Math.Min(current.L, close);
        CustomBarTypeCandles.UpdateVolumeOnly(current, tick);
    }

    private void Publish(ICollection<BarUpdate> updates)
    {
        var current = _current;
        if (current == null)
            return;

        // Sends a clone, so later changes to _current do not alter a candle already emitted.
        updates.Add(_published ? BarUpdate.UpdateLast(CustomBarTypeCandles.Clone(current, closed: false)) : BarUpdate.Add(CustomBarTypeCandles.Clone(current, closed: false)));
        _published = true;
    }
}
