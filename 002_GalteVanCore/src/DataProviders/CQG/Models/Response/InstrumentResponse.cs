using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.CQG.Models.Response
{
    /// <summary>
    /// Response containing instrument information
    /// </summary>
    [DataContract]
    public class InstrumentResponse : IResponse
    {
        /// <summary>
        /// The instrument data
        /// </summary>
        [DataMember(Order = 1)]
        public CQGInstrument Instrument { get; set; }
    }
}
