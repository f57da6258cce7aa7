/*
 * Search request that the instrument manager fills from SelectedType and Instrument; DataContract
 * serializes it as "type" followed by "symbol".
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Request
{
    [DataContract]
    public class FindInstrumentsRequest : IRequest
    {
        [DataMember(Order = 1, Name = "type")]
        public string Type { get; set; }

        [DataMember(Order = 2, Name = "symbol")]
        public string Symbol { get; set; }
    }
}
