/*
 * Lists CQG order types numbered from 1 by position, so ORDER_TYPE_CROSS is 5.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum OrderType
{
    ORDER_TYPE_MKT = 1,
    
    ORDER_TYPE_LMT,
    
    ORDER_TYPE_STP,
    
    ORDER_TYPE_STL,
    
    ORDER_TYPE_CROSS
}
