/*
 * Lists strategy overfill handling modes numbered 1 to 3 by position.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

public enum OverfillMode
{
    OVERFILL_MODE_MANUAL = 1,
        
    OVERFILL_MODE_AUTOMATIC_HEDGING, 
        
    OVERFILL_MODE_AVOID_OVERFILLS
}
