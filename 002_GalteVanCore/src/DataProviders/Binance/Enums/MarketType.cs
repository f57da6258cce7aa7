using System.ComponentModel;

namespace GalteVan.Core.DataProviders.Binance.Enums
{
    /// <summary>
    /// The Binance market an instrument trades on: spot (api/v3) or USDⓈ-M futures (fapi/v1).
    /// </summary>
    public enum MarketType
    {
        [Description("Spot")]
        Spot,
        [Description("Futures")]
        Futures
    }
}
