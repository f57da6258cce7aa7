/*
 * Init-only records of KuCoin trading rules, with fields common to both markets in the abstract
 * base and market-specific limits in the spot and futures subclasses.
 */
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin;

public abstract class KucoinInstrumentRules
{
	public KucoinMarketType MarketType { get; init; }
	public string Symbol { get; init; }
	public string Status { get; init; }
	public string BaseAsset { get; init; }
	public string QuoteAsset { get; init; }
	public bool IsTradingEnabled { get; init; }
	public decimal PriceIncrement { get; init; }
	public decimal QuantityIncrement { get; init; }
	public decimal Multiplier { get; init; }
	/// <summary>
	/// Defaults to 1 when it is not set.
	/// </summary>
	public int MaxLeverage { get; init; } = 1;
}

public sealed class KucoinSpotInstrumentRules : KucoinInstrumentRules
{
	public decimal BaseMinSize { get; init; }
	public decimal BaseMaxSize { get; init; }
	public decimal BaseIncrement { get; init; }
	public decimal QuoteIncrement { get; init; }
	public decimal MinFunds { get; init; }
}

/// <summary>
/// Adds futures lot size, order and price caps, risk-limit range and step, and margin rates.
/// </summary>
public sealed class KucoinFuturesInstrumentRules : KucoinInstrumentRules
{
	public decimal LotSize { get; init; }
	public decimal MaxOrderQuantity { get; init; }
	public decimal MarketMaxOrderQuantity { get; init; }
	public decimal MaxPrice { get; init; }
	public decimal MinRiskLimit { get; init; }
	public decimal MaxRiskLimit { get; init; }
	public decimal RiskStep { get; init; }
	public decimal InitialMarginRate { get; init; }
	public decimal MaintenanceMarginRate { get; init; }
}
