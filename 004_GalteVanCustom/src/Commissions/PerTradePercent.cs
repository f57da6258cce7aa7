/*
 * Charts a commission as a percent of traded value, applied to both entry and exit.
 */
using GalteVan.Core.DataCalc.Commissions;
using GalteVan.Core.Market;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Windows;

namespace GalteVan.Custom.Commissions;

public class PerTradePercent : Commission
{
    private const string CommissionName = "Per Trade Percent";

    public PerTradePercent()
    {
        // The value is in percent, hence the division by 100 below.
        Commission = 0.04;
    }

    [Browsable(true)]
    [Display(Name = "Commission", Order = 0)]
    [DataMember]
    public double Commission { get; set; }

    public override double GetCommission(Trade trade)
    {
        // Both legs use the exit quantity. Example: 2 contracts, entry 100, exit 110 and 0.04 give
        // 0.08 + 0.088 = 0.168.
        var entryComm = trade.ExitQuantity * trade.EntryPrice * Commission / 100.0;
        var exitComm = trade.ExitQuantity * trade.ExitPrice * Commission / 100.0;

        return entryComm + exitComm;
    }
}
