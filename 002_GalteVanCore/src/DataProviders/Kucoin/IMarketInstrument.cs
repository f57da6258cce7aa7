namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// A provider instrument listed under a market type of its own (KuCoin: spot or futures).
/// </summary>
public interface IMarketInstrument<TMarketType>
{
}
