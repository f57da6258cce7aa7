/*
 * Maps the order status strings sent by KuCoin to enum members; each EnumMember value gives the
 * exact wire text.
 */
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Kucoin.Enums;
public enum OrderStatus
{
    [EnumMember(Value = "open")]
    Open,

    [EnumMember(Value = "done")]
    Done,

    [EnumMember(Value = "triggered")]
    Triggered,

    [EnumMember(Value = "match")]
    Match,

    [EnumMember(Value = "new")]
    New
}
