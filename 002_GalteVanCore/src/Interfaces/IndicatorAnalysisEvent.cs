/*
 * Holds one analysis finding at a chart bar. Its init-only properties carry the bar index, time,
 * start and end price, and a value, and its string fields default to empty instead of null.
 */
using System;
using GalteVan.Chart;
using GalteVan.Model.Model;

namespace GalteVan.Core.Interfaces;

public sealed class IndicatorAnalysisEvent
{
    public int BarIndex { get; init; }
    public DateTime Time { get; init; }
    public double Price { get; init; }
    public double EndPrice { get; init; }
    public double Value { get; init; }
    public string Kind { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
}
