/*
 * Maps KuCoin order side, order type and time in force to the strings in their EnumMember
 * attributes, which a serializer that honors EnumMemberAttribute writes instead of the C# names.
 */
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Kucoin.Enums;

public enum KucoinOrderSide
{
    [EnumMember(Value = "buy")]
    Buy,

    [EnumMember(Value = "sell")]
    Sell
}

public enum KucoinOrderType
{
    [EnumMember(Value = "limit")]
    Limit,

    [EnumMember(Value = "market")]
    Market,

    /// <summary>
    /// Wire words can run in the other order from the C# name: StopLimit is limit_stop and LimitOco
    /// is oco_limit.
    /// </summary>
    [EnumMember(Value = "limit_stop")]
    StopLimit,

    [EnumMember(Value = "market_stop")]
    StopMarket,

    [EnumMember(Value = "oco_limit")]
    LimitOco,

    [EnumMember(Value = "oco_stop")]
    StopOco,

    [EnumMember(Value = "stop")]
    Stop,

}

public enum KucoinTimeInForce
{
    [EnumMember(Value = "GTC")]
    GTC,

    [EnumMember(Value = "IOC")]
    IOC,

    [EnumMember(Value = "FOK")]
    FOK,
}
