/*
 * DataContract response holding a list of IBInstrument results; the list stays null unless the
 * sender assigns it.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Response
{
    [DataContract]
    public class InstrumentsResponse : IResponse
    {
        [DataMember(Order = 1)]
        public List<IBInstrument> Instruments { get; set; }
    }
}
