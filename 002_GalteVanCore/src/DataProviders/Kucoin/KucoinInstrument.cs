/*
 * Describes a KuCoin instrument as a mutable, XML-serializable settings object. Its properties are
 * grouped into a Main category and a provider-specific category for display in a property grid.
 * Trading limits, increments, margin and fee figures are held as doubles. The interface extends
 * the generic market-instrument contract with the fee-rate source text.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin;

[Serializable]
public class KucoinInstrument : IKucoinInstrument
{
	[CategoryAttribute("Main")]
	public KucoinMarketType Type { get; set; }

	[CategoryAttribute("Main")]
	public string Symbol { get; set; }

	/// <summary>
	/// Excluded from XML serialization, so a deserialized instrument has ConnectionId 0 until code
	/// assigns it again.
	/// </summary>
	[XmlIgnore]
	[CategoryAttribute("Main")]
	public int ConnectionId { get; set; }

	[CategoryAttribute("Provider specific")]
	public string BaseAsset { get; set; }

	[CategoryAttribute("Provider specific")]
	public string QuoteAsset { get; set; }

	[CategoryAttribute("Provider specific")]
	public string Market { get; set; }

	[CategoryAttribute("Provider specific")]
	public string Status { get; set; }

	[CategoryAttribute("Provider specific")]
	public string Description { get; set; }

	[CategoryAttribute("Provider specific")]
	public double TickSize { get; set; }

	[CategoryAttribute("Provider specific")]
	public double LotSize { get; set; }

	[CategoryAttribute("Provider specific")]
	public double Notional { get; set; }

	[CategoryAttribute("Provider specific")]
	public double BaseMinSize { get; set; }

	[CategoryAttribute("Provider specific")]
	public double BaseMaxSize { get; set; }

	[CategoryAttribute("Provider specific")]
	public double BaseIncrement { get; set; }

	[CategoryAttribute("Provider specific")]
	public double QuoteIncrement { get; set; }

	[CategoryAttribute("Provider specific")]
	public double PriceIncrement { get; set; }

	[CategoryAttribute("Provider specific")]
	public double MinFunds { get; set; }

	[CategoryAttribute("Provider specific")]
	public double MaxOrderQty { get; set; }

	[CategoryAttribute("Provider specific")]
	public double MarketMaxOrderQty { get; set; }

	[CategoryAttribute("Provider specific")]
	public double MaxPrice { get; set; }

	[CategoryAttribute("Provider specific")]
	public double Multiplier { get; set; }

	[CategoryAttribute("Provider specific")]
	public double MaxRiskLimit { get; set; }

	[CategoryAttribute("Provider specific")]
	public double RiskStep { get; set; }

	[CategoryAttribute("Provider specific")]
	public double InitialMarginRate { get; set; }

	[CategoryAttribute("Provider specific")]
	public double MaintenanceMarginRate { get; set; }

	[CategoryAttribute("Provider specific")]
	public double MakerFeeRate { get; set; }

	[CategoryAttribute("Provider specific")]
	public double TakerFeeRate { get; set; }

	/// <summary>
	/// Starts at 1 rather than 0 when no leverage value is assigned.
	/// </summary>
	[CategoryAttribute("Provider specific")]
	public int MaxLeverage { get; set; } = 1;

	/// <summary>
	/// Starts as explanatory text saying no exact fee lookup has been done yet. The maker and taker
	/// rates stay 0 until they are set.
	/// </summary>
	[CategoryAttribute("Provider specific")]
	public string FeeRateSource { get; set; } = "Unavailable until an exact KuCoin Classic account/pair fee lookup is performed";

	/// <summary>
	/// XmlSerializer needs a public parameterless constructor to create instances during
	/// deserialization.
	/// </summary>
	public KucoinInstrument()
	{
	}
}
public interface IKucoinInstrument : IMarketInstrument<KucoinMarketType>
{
    string FeeRateSource { get; set; }
}
