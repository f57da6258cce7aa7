/*
 * Lists trade routing subscription status codes: 0 is success, 1 is disconnected, and failures are
 * numbered from 101 to 104.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;

public enum StatusCode
{
    STATUS_CODE_SUCCESS = 0,
    
    STATUS_CODE_DISCONNECTED = 1,
    
    STATUS_CODE_FAILURE = 101,
    
    STATUS_CODE_SUBSCRIPTION_LIMIT_VIOLATION = 102,
    
    STATUS_CODE_INVALID_PUBLICATION_ID = 103,
    
    STATUS_CODE_SUBSCRIBED_ACCOUNTS_LIMIT_VIOLATION = 104,
}
