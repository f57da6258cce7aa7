using GalteVan.Core.DataProviders.Interfaces;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Request;

/// <summary>
/// The body of a spot HF alter: the order keeps its clientOid and gets a new order id.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class ModifyOrderRequest : IRequest
{
	[JsonProperty("symbol")]
	public string Symbol { get; set; }

	[JsonProperty("orderId")]
	public string OrderId { get; set; }

	[JsonProperty("newPrice")]
	public string NewPrice { get; set; }

	[JsonProperty("newSize")]
	public string NewSize { get; set; }
}
