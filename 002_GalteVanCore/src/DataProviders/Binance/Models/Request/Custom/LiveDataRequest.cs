/*
 * Holds the symbol, market type and kline interval of a live feed request, with the key names and
 * order used when the contract is serialized.
 */
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Models.Request.Custom
{
    /// <summary>
    /// DataMember names set the serialized keys, such as symbol and kline_interval, in place of the
    /// property names.
    /// </summary>
    [DataContract]
    public class LiveDataRequest : IRequest
    {
        [DataMember(Name = "symbol", Order = 1)]
        public string Symbol { get; set; }

        [DataMember(Name = "market_type", Order = 2)]
        public MarketType MarketType { get; set; }

        [DataMember(Name = "kline_interval", Order = 2)]
        public KlineInterval KlineInterval { get; set; }
    }
}
