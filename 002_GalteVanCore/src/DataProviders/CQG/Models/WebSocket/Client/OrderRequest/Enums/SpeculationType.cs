/*
 * Lists speculation types numbered from 1: speculation, arbitrage and hedge.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum SpeculationType
{
    SPECULATION_TYPE_SPECULATION = 1,
    
    SPECULATION_TYPE_ARBITRAGE,
    
    SPECULATION_TYPE_HEDGE
}
