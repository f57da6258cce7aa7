/*
 * Lists trailing peg sources numbered from 1: best bid, best ask, last trade.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum TrailingPeg
{
    TRAILING_PEG_BESTBID = 1,
    
    TRAILING_PEG_BESTASK,
    
    TRAILING_PEG_LASTTRADE
}
