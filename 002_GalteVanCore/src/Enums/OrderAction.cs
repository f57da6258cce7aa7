/*
 * Order actions with Description text and fixed numbers; Buy is 0, so an unset action reads as
 * Buy.
 */
using System.ComponentModel;
namespace GalteVan.Core.Enums;

public enum OrderAction
{
    [Description("Buy")]
    Buy = 0,
    [Description("BuyToCover")]
    BuyToCover = 1,
    [Description("Sell")]
    Sell = 2,
    [Description("SellShort")]
    SellShort = 3,
}
