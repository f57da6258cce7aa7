using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Response;

/// <summary>
/// The data of a placement ({orderId, clientOid}) or of a spot alter ({newOrderId, clientOid}).
/// </summary>
public class OrderResponse : IResponse
{
	public string OrderId { get; set; }
	public string ClientOid { get; set; }
	public string NewOrderId { get; set; }
}
