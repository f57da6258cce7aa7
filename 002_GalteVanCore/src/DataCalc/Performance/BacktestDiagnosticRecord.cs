/*
 * Holds one backtest diagnostic entry: when it happened, at which bar, under what category, and
 * with what detail text.
 */
using System;

namespace GalteVan.Core.DataCalc.Performance;

public sealed class BacktestDiagnosticRecord
{
    public DateTime Time { get; init; }
    public int BarIndex { get; init; }
    public string Category { get; init; }
    public string Detail { get; init; }
}
