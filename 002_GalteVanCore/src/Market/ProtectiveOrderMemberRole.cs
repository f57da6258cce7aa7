/*
 * Role of one protective order: take-profit or stop-loss; TakeProfit is 0.
 */
namespace GalteVan.Core.Market;

public enum ProtectiveOrderMemberRole
{
    TakeProfit,
    StopLoss
}
