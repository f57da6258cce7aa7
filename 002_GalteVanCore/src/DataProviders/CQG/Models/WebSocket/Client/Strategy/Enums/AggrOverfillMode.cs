/*
 * Lists aggressive overfill modes numbered 1 to 3 by position for strategy orders.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

public enum AggrOverfillMode
{
    AGGR_OVERFILL_MODE_AVOID_OVERFILLS = 1, 
        
    AGGR_OVERFILL_MODE_ACCEPT_OVERFILL, 
        
    AGGR_OVERFILL_MODE_PRESERVE_QUEUE_POSITION
}
