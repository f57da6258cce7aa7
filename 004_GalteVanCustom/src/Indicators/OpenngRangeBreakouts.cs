/*
 * Choices for opening-range breakouts: how a breakout is confirmed, the session moving-average
 * kind, the price a target cross is tested on, and the target display mode.
 */
namespace GalteVan.Custom.Indicators;

public enum OrbBreakoutConfirmation
{
    CloseOutside,
    WickOutside,
    CloseWithDisplacement
}

public enum OrbSessionMovingAverageType
{
    EMA,
    RMA,
    SMA,
    WMA,
    VWMA
}

public enum OrbTargetCrossSource
{
    Close,
    HighLow
}

public enum OrbTargetDisplayMode
{
    Compact,
    Extended
}
