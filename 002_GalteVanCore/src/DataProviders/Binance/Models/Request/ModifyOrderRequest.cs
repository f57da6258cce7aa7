/*
 * Carries the fields for changing an order: order id, original client order id, symbol, side,
 * quantity and an optional price, serialized in the DataMember order.
 */
using GalteVan.Core.DataProviders.Binance.Converter;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Models.Request
{
    [DataContract]
    public class ModifyOrderRequest : IRequest
    {
        [DataMember(Order = 1)]
        public long OrderId { get; set; }

        [DataMember(Order = 2)]
        public string? OrigClientOrderId { get; set; }

        [DataMember(Order = 3)]
        public string Symbol { get; set; }

        /// <summary>
        /// StringEnumConverter writes the side as its enum name string rather than as a number.
        /// </summary>
        [DataMember(Order = 4)]
        [JsonConverter(typeof(StringEnumConverter))]
        public OrderSide Side { get; set; }

        /// <summary>
        /// Quantity and Price go through StringDecimalConverter; Price is nullable, so it can be
        /// left unset.
        /// </summary>
        [DataMember(Order = 5)]
        [JsonConverter(typeof(StringDecimalConverter))]
        public decimal Quantity { get; set; }

        [DataMember(Order = 6)]
        [JsonConverter(typeof(StringDecimalConverter))]
        public decimal? Price { get; set; }
    }
}
