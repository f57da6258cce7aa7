using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.CQG.Models.Request
{
    /// <summary>
    /// Request to find instruments by type and symbol
    /// </summary>
    [DataContract]
    public class FindInstrumentsRequest : IRequest
    {
        /// <summary>
        /// Type of instrument
        /// </summary>
        [DataMember(Order = 1, Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Symbol to search for
        /// </summary>
        [DataMember(Order = 2, Name = "symbol")]
        public string Symbol { get; set; }
    }
}
