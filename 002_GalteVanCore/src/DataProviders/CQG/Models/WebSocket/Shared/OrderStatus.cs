/*
 * Lists overall CQG order states, numbered implicitly from 1 in declaration order.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

/// <summary>
/// Overall order status
/// </summary>
public enum OrderStatus
{
    /// <summary>
    /// Values follow position, so inserting a member renumbers every later one; as declared,
    /// TRADE_BROKEN is 17.
    /// </summary>
    IN_TRANSIT = 1, 
        
    REJECTED, 
        
    WORKING, 
        
    EXPIRED, 
        
    IN_CANCEL, 
        
    IN_MODIFY, 
        
    CANCELLED, 
        
    FILLED, 
        
    SUSPENDED, 
        
    DISCONNECTED, 
        
    ACTIVEAT, 
        
    APPROVE_REQUIRED, 
        
    APPROVED_BY_EXCHANGE, 
        
    APPROVE_REJECTED, 
        
    MATCHED, 
        
    PARTIALLY_MATCHED,
    
    TRADE_BROKEN,
}
