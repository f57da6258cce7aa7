using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Enums
{
    /// <summary>
    /// Order side, written as the API spells it.
    /// </summary>
    public enum OrderSide
    {
        [EnumMember(Value = "BUY")]
        Buy,
        [EnumMember(Value = "SELL")]
        Sell
    }
}
