/*
 * Returns a batch of historical candles as a nullable list of IHistoricalCandle, serialized as the
 * first data member.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Common.Response;

[DataContract]
public class HistoricalDataResponse : IResponse
{
    [DataMember(Order = 1)]
    public List<IHistoricalCandle>? Candles { get; set; }
}
