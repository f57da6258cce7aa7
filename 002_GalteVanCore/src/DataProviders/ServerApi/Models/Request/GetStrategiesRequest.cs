using GalteVan.Core.DataProviders.Interfaces;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Request;

/// <summary>
/// How to call: /api/v1/strategies?Symbol & TimeFrame - optional parameters
/// </summary>
[DataContract]
public class GetStrategiesRequest : IRequest
{
    /// <summary>
    /// When this is empty, the endpoint omits the whole query string, TimeFrame included.
    /// </summary>
    [DataMember(Order = 1, Name = "symbol")]
    public string? Symbol { get; set; }

    [DataMember(Order = 2, Name = "timeFrame")]
    public string? TimeFrame{ get; set; }
}
