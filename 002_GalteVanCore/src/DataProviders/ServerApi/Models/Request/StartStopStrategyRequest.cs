/*
 * Shared body for the start, stop and heartbeat POSTs; only the heartbeat call fills Warning, the
 * other two set testGuid alone.
 */
using GalteVan.Core.DataProviders.Interfaces;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Request;

[DataContract]
public class StartStopStrategyRequest : IRequest
{
    [DataMember(Order = 1, Name = "testGuid")]
    public string TestGuid { get; set; }

    [DataMember(Order = 2, Name = "warning")]
    public string Warning { get; set; }
}
