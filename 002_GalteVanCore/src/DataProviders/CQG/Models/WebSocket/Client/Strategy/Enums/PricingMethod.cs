/*
 * Lists strategy pricing methods: independent lot price 1, average order price 2.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

public enum PricingMethod
{
    PRICING_METHOD_INDEPENDENT_LOT_PRICE = 1,
    
    PRICING_METHOD_AVERAGE_ORDER_PRICE = 2
}
