/*
 * Response contract holding Status, Reason and Token. Reason and Token share Order 2, so
 * data-contract serialization places those two alphabetically.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.DxFeed.Models.Response
{
  [DataContract]
  public class TokenResponse : IResponse
  {
    [DataMember(Order = 1)] public string Status { get; set; }
    [DataMember(Order = 2)] public string Reason { get; set; }
    [DataMember(Order = 2)] public string Token { get; set; }
  }
}
