/*
 * Body for the optimizerPeriod POST, linking a single OptimizerPeriod and its periodInfo text to
 * an existing strategy by strategyId.
 */
using GalteVan.Core.DataProviders.Interfaces;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Request;

[DataContract]
public class PostPeriodRequest : IRequest
{
    [DataMember(Order = 1, Name = "strategyId")]
    public int StrategyId { get; set; }

    [DataMember(Order = 2, Name = "periodInfo")]
    public string PeriodInfo { get; set; }

    [DataMember(Order = 3, Name = "period")]
    public OptimizerPeriod Period { get; set; }
}
