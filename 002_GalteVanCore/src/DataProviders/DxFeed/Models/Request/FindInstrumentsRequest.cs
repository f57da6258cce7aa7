/*
 * Search filter passed to the provider's FindInstruments and serialized as TYPE and SYMBOL; the
 * manager leaves a member null when it should not filter.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.DxFeed.Models.Request
{
  [DataContract]
  public class FindInstrumentsRequest : IRequest
  {
    [DataMember(Order = 1, Name = "TYPE")] 
    public string Type { get; set; }

    [DataMember(Order = 2, Name = "SYMBOL")] 
    public string Symbol { get; set; }
  }
}
