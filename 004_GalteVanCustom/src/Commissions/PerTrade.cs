/*
 * Charts one flat commission per trade, whatever its quantity or prices.
 */
using GalteVan.Core.DataCalc.Commissions;
using GalteVan.Core.Market;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Windows;

namespace GalteVan.Custom.Commissions;

public class PerTrade : Commission
{
    private const string CommissionName = "Per trade";

    public PerTrade()
    {
        Commission = 0;
    }

    [Browsable(true)]
    [Display(Name = "Commission", Order = 0)]
    [DataMember]
    public double Commission { get; set; }

    public override double GetCommission(Trade trade)
    {
        return Commission;
    }
}
