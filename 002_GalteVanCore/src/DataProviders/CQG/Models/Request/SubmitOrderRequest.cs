using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.CQG.Models.Request
{
    /// <summary>
    /// Request to submit an order
    /// </summary>
    [DataContract]
    public class SubmitOrderRequest : IRequest
    {
        /// <summary>
        /// The order to submit
        /// </summary>
        [DataMember(Order = 1, Name = "order")]
        public Order Order { get; set; }

        /// <summary>
        /// Symbol for the order
        /// </summary>
        [DataMember(Order = 2, Name = "symbol")]
        public string Symbol { get; set; }
    }
}
