/*
 * Lists trade routing publication kinds numbered 1 to 4 by position, ending with all authorized.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;

public enum PublicationType
{
    PUBLICATION_TYPE_ACCOUNT = 1,
    
    PUBLICATION_TYPE_SALES_SERIES,
    
    PUBLICATION_TYPE_BROKERAGE,
    
    PUBLICATION_TYPE_ALL_AUTHORIZED
}
