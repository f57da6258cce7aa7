/*
 * Chooses total, historical or real-time trades, with Description text.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum TradeSourceType
{
    [Description("Total")]
    Total,
    [Description("Historical")]
    Historical,
    [Description("RealTime")]
    RealTime
}
