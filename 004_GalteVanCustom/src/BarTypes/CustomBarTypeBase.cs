/*
 * Provides the common base for custom bar types, plus a variant that hands every call to another
 * bar builder and reports that builder's metadata as its own.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;
using System.Collections.Generic;

namespace GalteVan.Custom.BarTypes;

public abstract class CustomBarType : BarTypeBase
{
    protected CustomBarType()
    { }
}

/// <summary>
/// The wrapped builder keeps all bar state, so resetting or flushing this object affects only what
/// that builder holds.
/// </summary>
public abstract class DelegatingCustomBarType : CustomBarType
{
    private readonly IBarBuilder _innerBuilder;

    protected DelegatingCustomBarType(IBarBuilder innerBuilder)
    {
        _innerBuilder = innerBuilder;
    }

    public override BarBuilderMetadata Metadata => _innerBuilder.Metadata;

    public override void Reset(BarBuilderContext context)
    {
        _innerBuilder.Reset(context);
    }

    public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        // Null candles and ticks are answered with an empty list here, so the inner builder is
        // never called with null.
        return candle is null ? [] : _innerBuilder.ProcessBaseBar(candle);
    }

    public override IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
    {
        return tick is null ? [] : _innerBuilder.ProcessTick(tick);
    }

    public override IReadOnlyList<BarUpdate> Flush()
    {
        return _innerBuilder.Flush();
    }
}
