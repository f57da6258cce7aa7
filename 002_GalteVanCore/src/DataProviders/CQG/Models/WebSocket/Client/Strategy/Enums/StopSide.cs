/*
 * Lists the stop side for strategy orders: bid is 1, ask is 2.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

public enum StopSide
{
    STOP_SIDE_BID = 1,
    STOP_SIDE_ASK
}
