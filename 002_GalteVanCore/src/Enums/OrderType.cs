/*
 * Order types with fixed numbers 0 to 4; Unknown is 99 and marked not browsable.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum OrderType
{
    Limit = 0,
    Market = 1,
    MIT = 2,
    StopLimit = 3,
    StopMarket = 4,

    [Browsable(false)]
    Unknown = 99,
}
