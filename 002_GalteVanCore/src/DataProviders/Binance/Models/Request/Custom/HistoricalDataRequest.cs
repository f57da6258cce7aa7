using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using System;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Models.Request.Custom
{
    [DataContract]
    public class HistoricalDataRequest : IRequest
    {
        /// <summary>
        /// These DataMember names are lowercase or snake_case, unlike the C# property names. The
        /// lowercase property name interval is kept as it is.
        /// </summary>
        [DataMember(Name = "interval", Order = 1)]
        public KlineInterval interval { get; set; }

        [DataMember(Name = "symbol", Order = 2)]
        public string Symbol { get; set; }

        /// <summary>
        /// StartDate and EndDate are serialized under the names "start" and "stop".
        /// </summary>
        [DataMember(Name = "start", Order = 3)]
        public DateTime StartDate { get; set; }

        [DataMember(Name = "stop", Order = 4)]
        public DateTime EndDate { get; set; }

        [DataMember(Name = "market_type", Order = 5)]
        public MarketType MarketType { get; set; }

        /// <summary>
        /// Where set, the klines of interval are made into bars of this length.
        /// </summary>
        public TimeSpan? BarLength { get; set; }

        /// <summary>
        /// Where set, the klines of interval (one month) are made into bars of this many months.
        /// </summary>
        public int? BarMonths { get; set; }
    }
}
