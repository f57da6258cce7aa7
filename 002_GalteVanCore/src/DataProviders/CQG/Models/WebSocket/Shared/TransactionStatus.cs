/*
 * Lists CQG transaction states, numbered implicitly from 1 by position, so TRADE_AMENDED is 29.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

/// <summary>
/// Transaction status
/// </summary>
public enum TransactionStatus
{
    /// <summary>
    /// Names shared with OrderStatus do not share numbers: MATCHED is 27 here but 15 there, so
    /// converting one enum to the other by casting its number picks the wrong member.
    /// </summary>
    IN_TRANSIT = 1, 
        
    REJECTED, 
        
    ACK_PLACE, 
        
    EXPIRED, 
        
    IN_CANCEL, 
        
    ACK_CANCEL, 
        
    REJECT_CANCEL, 
        
    IN_MODIFY, 
        
    ACK_MODIFY, 
        
    REJECT_MODIFY, 
        
    FILL, 
        
    SUSPEND, 
        
    FILL_CORRECT, 
        
    FILL_CANCEL, 
        
    FILL_BUST, 
        
    ACTIVEAT, 
        
    DISCONNECT, 
        
    SYNTHETIC_ACTIVATED, 
        
    UPDATE, 
        
    SYNTHETIC_FAILED, 
        
    SYNTHETIC_OVERFILL, 
        
    SYNTHETIC_HANG,
    
    APPROVING,

    APPROVE_REQUESTED,
    
    APPROVED_BY_EXCHANGE,
    
    REJECTED_BY_USER,
    
    MATCHED,
    
    TRADE_BROKEN,
    
    TRADE_AMENDED
    
}
