namespace GalteVan.Core.DataProviders;

/// <summary>
/// A provider instrument listed under one of the provider's market types.
/// </summary>
public interface IMarketInstrument<TMarketType>
{
    TMarketType Type { get; set; }

    string Symbol { get; set; }
}
