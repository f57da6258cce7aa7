/*
 * Choices for a volume delta study: the baseline price, the delta source, the stop distance mode,
 * when the trail updates, and how a trigger is tested.
 */
namespace GalteVan.Custom.Indicators;

public enum RENRITROVolumeDeltaBaseline
{
    Open,
    PreviousClose
}

public enum RENRITROVolumeDeltaSource
{
    Auto,
    BidAskOnly,
    RangePressure
}

public enum RENRITROVolumeDeltaStopMode
{
    Percent,
    TrueRange,
    Atr
}

public enum RENRITROVolumeDeltaTrailUpdateMode
{
    NewDeltaSetup,
    EveryBar
}

public enum RENRITROVolumeDeltaTriggerMode
{
    Wick,
    Close,
    CloseWithDisplacement
}
