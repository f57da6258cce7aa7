/*
 * Collects the fields of one KuCoin order for serialization with Newtonsoft.Json. Enums go out as
 * their names, and null properties are omitted. The ignored properties carry market type, quantity
 * step and related local orders for the code that builds and sends the request.
 */
using System.Collections.Generic;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.Market;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Request;

/// <summary>
/// The body of a KuCoin order placement (spot HF, spot stop and futures orders), serialized as
/// it is signed and sent; unset fields are left out. Type, QuantityIncrement and LocalOrders stay
/// on this side.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class CreateOrderRequest : IRequest
{
	[JsonProperty("clientOid")]
	public string ClientOid { get; set; }

	[JsonProperty("symbol")]
	public string Symbol { get; set; }

	/// <summary>
	/// This property is ignored on the wire. The JSON "type" key belongs to OrderType below, not to
	/// this market type.
	/// </summary>
	[JsonIgnore]
	public KucoinMarketType Type { get; set; }

	/// <summary>
	/// StringEnumConverter writes the enum member name as a string, not its number.
	/// </summary>
	[JsonProperty("side")]
	[JsonConverter(typeof(StringEnumConverter))]
	public KucoinOrderSide Side { get; set; }

	[JsonProperty("type")]
	[JsonConverter(typeof(StringEnumConverter))]
	public KucoinOrderType OrderType { get; set; }

	/// <summary>
	/// The numeric fields are nullable so an unset value is left out, while an explicit 0 is still
	/// sent.
	/// </summary>
	[JsonProperty("price")]
	public double? Price { get; set; }

	[JsonProperty("size")]
	public double? Size { get; set; }

	[JsonProperty("qty")]
	public double? Qty { get; set; }

	[JsonProperty("valueQty")]
	public double? ValueQty { get; set; }

	[JsonProperty("funds")]
	public double? Funds { get; set; }

	/// <summary>
	/// Null leaves timeInForce out entirely; otherwise the member name is written.
	/// </summary>
	[JsonProperty("timeInForce")]
	[JsonConverter(typeof(StringEnumConverter))]
	public KucoinTimeInForce? TimeInForce { get; set; }

	[JsonProperty("stop")]
	public string Stop { get; set; }

	[JsonProperty("stopPriceType")]
	public string StopPriceType { get; set; }

	[JsonProperty("stopPrice")]
	public double? StopPrice { get; set; }

	[JsonProperty("triggerStopUpPrice")]
	public double? TriggerStopUpPrice { get; set; }

	[JsonProperty("triggerStopDownPrice")]
	public double? TriggerStopDownPrice { get; set; }

	[JsonProperty("leverage")]
	public int? Leverage { get; set; }

	[JsonProperty("marginMode")]
	public string MarginMode { get; set; }

	[JsonProperty("positionSide")]
	public string PositionSide { get; set; }

	/// <summary>
	/// Being nullable, false is sent when set and only null is dropped.
	/// </summary>
	[JsonProperty("reduceOnly")]
	public bool? ReduceOnly { get; set; }

	[JsonProperty("remark")]
	public string Remark { get; set; }

	[JsonIgnore]
	public double QuantityIncrement { get; set; }

	[JsonIgnore]
	public List<Order> LocalOrders { get; set; }
}
