/*
 * Lists how strategy orders align to strategy lots, numbered 1 to 3.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

public enum AlignToStrategyLots
{
    ALIGN_TO_STRATEGY_LOTS_NONE = 1,
        
    ALIGN_TO_STRATEGY_LOTS_SECONDARY_ONLY, 
        
    ALIGN_TO_STRATEGY_LOTS_ALL
}
