/*
 * Init-only data carriers for a price-target calculation. The input holds trade direction, current
 * price, opening-range bounds, Atr, tick size, scoring factors and candidate price levels. The
 * result holds scores, an invalidation price, a regime, target zones and a no-trade reason.
 */
using System;
using System.Collections.Generic;
using GalteVan.Model;

namespace GalteVan.Core.MarketAnalysis;

public sealed class AdaptiveOrbInput
{
    public int Direction { get; init; }
    public double CurrentPrice { get; init; }
    public double OpeningRangeHigh { get; init; }
    public double OpeningRangeLow { get; init; }
    public double Atr { get; init; }
    public double TickSize { get; init; }
    public double TrendEfficiency { get; init; }
    public double RangeExpansion { get; init; }
    public double VolumeRatio { get; init; }
    public double BreakoutDisplacement { get; init; }
    public double DirectionalCloseLocation { get; init; }
    public double WickRejection { get; init; }
    public double MultiTimeframeAlignment { get; init; }
    public double OrderFlowAlignment { get; init; }
    public double SessionMovingAverage { get; init; }
    public double SessionVwap { get; init; }
    public double PreviousOpeningRangeMidpoint { get; init; }
    /// <summary>
    /// MinimumQuality is 42 unless an initializer sets it.
    /// </summary>
    public double MinimumQuality { get; init; } = 42d;
    /// <summary>
    /// Defaults to an empty array, so a caller that supplies no candidates still gets a non-null,
    /// zero-length list.
    /// </summary>
    public IReadOnlyList<AdaptiveOrbCandidate> Candidates { get; init; } = Array.Empty<AdaptiveOrbCandidate>();
}

public sealed class AdaptiveOrbCandidate
{
    public double Price { get; init; }
    /// <summary>
    /// Strength is 50 when a candidate is built without setting it.
    /// </summary>
    public double Strength { get; init; } = 50d;
    public AdaptiveOrbTargetSource Source { get; init; }
    public string Label { get; init; } = string.Empty;
}

public sealed class AdaptiveOrbTargetZone
{
    public double Price { get; init; }
    public double ConfidenceScore { get; init; }
    public AdaptiveOrbTargetSource Sources { get; init; }
    public int ConfluenceCount { get; init; }
    public double Distance { get; init; }
    public string Label { get; init; } = string.Empty;
    public bool IsFallback { get; init; }
}

public sealed class AdaptiveOrbResult
{
    public double BreakoutQualityScore { get; init; }
    public double CompositeBiasScore { get; init; }
    public double InvalidationPrice { get; init; }
    public AdaptiveOrbRegime Regime { get; init; }
    public IReadOnlyList<AdaptiveOrbTargetZone> Targets { get; init; } = Array.Empty<AdaptiveOrbTargetZone>();
    public string NoTradeReason { get; init; } = string.Empty;

    /// <summary>
    /// Builds a result whose scores and invalidation price are zero, whose regime is the enum
    /// default and whose target list is empty. A null reason becomes an empty string, so
    /// NoTradeReason from this factory is never null.
    /// </summary>
    public static AdaptiveOrbResult Empty(string reason)
    {
        return new AdaptiveOrbResult { NoTradeReason = reason ?? string.Empty };
    }
}
