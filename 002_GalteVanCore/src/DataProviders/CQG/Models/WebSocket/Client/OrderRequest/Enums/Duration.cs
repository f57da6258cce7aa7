/*
 * Lists order durations numbered from 1 by position, so DURATION_GFA is 9 and inserting a member
 * renumbers the rest.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum Duration
{
    DURATION_DAY = 1,
    
    DURATION_GTC,
    
    DURATION_GTD,
    
    DURATION_GTT,
    
    DURATION_FAK,
    
    DURATION_FOK,
    
    DURATION_ATO,
    
    DURATION_ATC,
    
    DURATION_GFA
}
