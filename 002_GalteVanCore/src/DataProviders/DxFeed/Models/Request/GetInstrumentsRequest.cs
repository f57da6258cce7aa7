/*
 * A request type with no members, so it serializes as an empty data contract.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.DxFeed.Models.Request
{
  [DataContract]
  public class GetInstrumentsRequest : IRequest
  {
  }
}
