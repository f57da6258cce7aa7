using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.CQG.Models.Request
{
    /// <summary>
    /// Request for instrument information
    /// </summary>
    [DataContract]
    public class InstrumentRequest : IRequest
    {
        /// <summary>
        /// Symbol to request
        /// </summary>
        [DataMember(Order = 1, Name = "symbol")]
        public string Symbol { get; set; }
    }
}
