using System.Collections.Generic;
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Binance.Models.Response
{
    /// <summary>
    /// The exchange information; only its symbols are read.
    /// </summary>
    [DataContract]
    public class InstrumentsResponse : IResponse
    {
        [DataMember(Name = "symbols", Order = 1)]
        public List<BinanceInstrument> Instruments { get; set; }
    }
}
