/*
 * Lists order approval actions, with approve as 0 and reject as 1.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum Action
{
    APPROVE_ORDER_ACTION_APPROVE = 0,
    
    APPROVE_ORDER_ACTION_REJECT = 1
}
