/*
 * Lists market-taking order kinds for strategies: limit is 1, market is 2.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

public enum MarketTakingLimitOrderType
{
    MARKET_TAKING_LIMIT_ORDER_TYPE_LMT = 1, 
    
    MARKET_TAKING_LIMIT_ORDER_TYPE_MKT
}
