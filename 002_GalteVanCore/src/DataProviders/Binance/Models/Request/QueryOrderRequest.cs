/*
 * Names an order by its symbol plus a numeric order id or an original client order id, both of
 * which are optional.
 */
using GalteVan.Core.DataProviders.Interfaces;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Models.Request
{
    [DataContract]
    public class QueryOrderRequest : IRequest
    {
        [DataMember(Order = 1)]
        public string Symbol { get; set; }

        [DataMember(Order = 2)]
        public long? OrderId { get; set; }

        /// <summary>
        /// JsonProperty makes the JSON key origClientOrderId instead of the property name.
        /// </summary>
        [DataMember(Order = 3)]
        [JsonProperty(PropertyName = "origClientOrderId")]
        public string? OriginalClientOrderId { get; set; }
    }
}
