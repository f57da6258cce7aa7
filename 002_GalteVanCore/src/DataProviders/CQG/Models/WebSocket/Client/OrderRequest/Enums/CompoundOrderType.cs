/*
 * Lists compound order kinds, numbered explicitly 1 to 3, OPO, OCO and independent.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum CompoundOrderType
{
    TYPE_OPO = 1,
    
    TYPE_OCO = 2,
    
    TYPE_INDEPENDENT = 3
}
