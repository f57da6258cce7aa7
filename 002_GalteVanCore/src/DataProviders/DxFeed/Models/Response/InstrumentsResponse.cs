/*
 * Response contract that carries the provider's instruments as a single ordered list member.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.DxFeed.Models.Response
{
  [DataContract]
  public class InstrumentsResponse : IResponse
  {
    [DataMember(Order = 1)]
    public List<DxFeedInstrument> Instruments { get; set; }
  }
}
