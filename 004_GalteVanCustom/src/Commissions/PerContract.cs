/*
 * Charts a fixed amount per contract exited.
 */
using GalteVan.Core.DataCalc.Commissions;
using GalteVan.Core.Market;
using System.Windows;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace GalteVan.Custom.Commissions;

public class PerContract : Commission
{
    private const string CommissionName = "Per contract";

    public PerContract()
    {
        Commission = 0;
    }

    [Browsable(true)]
    [Display(Name = "Commission", Order = 0)]
    [DataMember]
    public double Commission { get; set; }

    public override double GetCommission(Trade trade)
    {
        // Example: 3 contracts exited at a commission of 2.5 cost 7.5.
        return trade.ExitQuantity * Commission;
    }
}
