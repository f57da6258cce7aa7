using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// Immutable KuCoin product capabilities validated for one API-key scope.
/// A rest client may authenticate as Futures but lack Spot access; callers must
/// check these flags instead of assuming both hosts share one permission set.
/// </summary>
public sealed class KucoinPrivateCapabilities
{
	/// <summary>
	/// Shared instance with every capability off.
	/// </summary>
	public static KucoinPrivateCapabilities None { get; } = new();

	public bool CanReadSpotAccount { get; init; }
	public bool CanTradeSpot { get; init; }
	public bool CanReadFuturesAccount { get; init; }
	public bool CanTradeFutures { get; init; }
	public bool HasTradingCapability => CanTradeSpot || CanTradeFutures;

	/// <summary>
	/// Every market type other than Spot is treated as futures.
	/// </summary>
	public bool CanTrade(KucoinMarketType marketType) => marketType switch
	{
		KucoinMarketType.Spot => CanTradeSpot,
		_ => CanTradeFutures,
	};
}
