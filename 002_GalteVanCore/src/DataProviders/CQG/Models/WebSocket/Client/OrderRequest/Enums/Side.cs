/*
 * Lists order sides for CQG requests: buy is 1, sell is 2.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum Side
{
    SIDE_BUY = 1,
    
    SIDE_SELL
}
