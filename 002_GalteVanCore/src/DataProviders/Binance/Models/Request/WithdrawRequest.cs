/*
 * Holds an asset, a destination address with an optional tag, an amount and an optional name, in
 * the member order set by DataMember.
 */
using GalteVan.Core.DataProviders.Binance.Converter;
using GalteVan.Core.DataProviders.Interfaces;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Models.Request
{
    [DataContract]
    public class WithdrawRequest : IRequest
    {
        [DataMember(Order = 1)]
        public string Asset { get; set; }

        [DataMember(Order = 2)]
        public string Address { get; set; }

        [DataMember(Order = 3)]
        public string? AddressTag { get; set; }

        /// <summary>
        /// Amount is serialized through StringDecimalConverter, unlike the plain string fields
        /// beside it.
        /// </summary>
        [DataMember(Order = 4)]
        [JsonConverter(typeof(StringDecimalConverter))]
        public decimal Amount { get; set; }

        [DataMember(Order = 5)]
        public string? Name { get; set; }
    }
}
