namespace GalteVan.Core.MarketAnalysis;

/// <summary>
/// Describes the observed state of a completed market session.
/// </summary>
public enum AdaptiveOrbRegime
{
    /// <summary>
    /// Unknown is the zero value, so an unset regime reads as Unknown.
    /// </summary>
    Unknown,
    Trending,
    OneSidedTrend = Trending,
    Rotational,
    FalseBreakRotation = Rotational,
    Breakout,
    Expansion = Breakout,
    MeanReverting,
    ExhaustedReversal = MeanReverting
}
