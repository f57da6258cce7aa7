namespace GalteVan.Chart.Interfaces;

/// <summary>
/// Where a candle came from and what is known to be wrong with it. Stored as numbers, so the
/// values keep their numbers.
/// </summary>
public enum CandleOrigin
{
    Unknown = 0,
    Provider = 1,
    Downloaded = 2,
    Aggregated = 3,
    TradeProcessing = 4,
    GapSentinel = 5
}

[Flags]
public enum CandleQualityFlags
{
    None = 0,
    Incomplete = 1 << 0,
    Repaired = 1 << 1,
    VolumeUnavailable = 1 << 2,
    ProviderDerivedPerpetual = 1 << 3
}

public interface IProvenancedCandle : ICandle
{
    CandleOrigin Origin { get; set; }
    CandleQualityFlags QualityFlags { get; set; }
}
