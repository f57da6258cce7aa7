/*
 * Source of the strategyInfo query string: ServerEndpoints serializes it and turns each member
 * into a parameter, but only when StrategyId is above zero.
 */
using GalteVan.Core.DataProviders.Interfaces;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Request;

/// <summary>
/// How to call: api/v1/strategyInfo?StrategyId&PeriodNumber
/// </summary>
[DataContract]
public class GetStrategyInfoRequest : IRequest
{
    [DataMember(Order = 1, Name = "strategyId")]
    public int StrategyId { get; set; }

    [DataMember(Order = 2, Name = "periodNumber")]
    public int PeriodNumber { get; set; }
}
