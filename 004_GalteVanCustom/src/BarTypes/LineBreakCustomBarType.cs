/*
 * Builds line-break bars from base bar closes. A new line is drawn only when a close moves outside
 * the combined body range of the last N lines, where N is DataSeriesValue and defaults to 3. Every
 * line is emitted once as a final Add and is never updated afterwards, so this builder declares no
 * last-bar removal and relies on the default Flush.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using System;
using System.Collections.Generic;

namespace GalteVan.Custom.BarTypes;

public abstract class LineBreakCustomBarType : CustomBarType
{
    /// <summary>
    /// Every line emitted so far; the range test reads only the last N of them.
    /// </summary>
    private readonly List<Candle> _lines = [];
    private int _lineBreakCount = 3;

    public override BarBuilderMetadata Metadata { get; } = new()
    {
        BuiltFrom = DataSeriesType.Default,
        SourceRequirement = BarSourceRequirement.BaseBar,
        IsTimeBased = false,
        IsIntraday = true,
        SupportsRemoveLastBar = false,
        DefaultDaysToLoad = 5,
        DefaultChartStyle = "Candlestick",
        UsesDataSeriesValueAsBarValue = true,
        DefaultDataSeriesValue = 3
    };

    public override void Reset(BarBuilderContext context)
    {
        _lineBreakCount = Math.Max(1, context?.DataSeriesParams?.DataSeriesValue ?? 3);
        _lines.Clear();
    }

    public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        if (candle is null || !CustomBarTypeCandles.IsValidPrice(candle.C))
            return [];

        // The first valid bar becomes the baseline line as it arrives.
        if (_lines.Count == 0)
        {
            var baseline = CustomBarTypeCandles.Create(candle.t, candle.C, true);
            CustomBarTypeCandles.UpdateWithCandle(baseline, candle);
            _lines.Add(baseline);
            return [BarUpdate.Add(CustomBarTypeCandles.Clone(baseline, true))];
        }

        var open = _lines[^1].C;
        // With fewer lines than N, all of them are used. Example: N 3, and the last three bodies
        // span 10 to 14. A close of 13 adds nothing. A close of 15 or 9 draws a new line.
        var previousLines = _lines.GetRange(Math.Max(0, _lines.Count - _lineBreakCount), Math.Min(_lineBreakCount, _lines.Count));
        var maxBody = double.MinValue;
        var minBody = double.MaxValue;
        foreach (var line in previousLines)
        {
            maxBody = Math.Max(maxBody, Math.Max(line.O, line.C));
            minBody = Math.Min(minBody, Math.Min(line.O, line.C));
        }

        if (candle.C <= maxBody && candle.C >= minBody)
            return [];

        // A new line always starts at the previous line's close, in either direction, and takes
        // its volume only from the breaking bar.
        var next = CustomBarTypeCandles.Create(candle.t, open, true);
        next.C = candle.C;
        next.H = Math.Max(open, candle.C);
        next.L = Math.Min(open, candle.C);
        next.V = Math.Max(0, candle.V);
        next.BidVolume = Math.Max(0, candle.BidVolume);
        next.AskVolume = Math.Max(0, candle.AskVolume);
        next.TradeCount = candle.TradeCount;
        next.IsAggVolume = candle.IsAggVolume;
        _lines.Add(next);
        return [BarUpdate.Add(CustomBarTypeCandles.Clone(next, true))];
    }
}
