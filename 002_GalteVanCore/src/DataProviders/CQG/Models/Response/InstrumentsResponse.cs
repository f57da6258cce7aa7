using System.Collections.Generic;
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.CQG.Models.Response
{
    /// <summary>
    /// Response containing multiple instruments information
    /// </summary>
    [DataContract]
    public class InstrumentsResponse : IResponse
    {
        /// <summary>
        /// The list of instruments
        /// </summary>
        [DataMember(Order = 1)]
        public List<CQGInstrument> Instruments { get; set; }
    }
}
