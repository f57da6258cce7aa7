/*
 * Response wrapper with a single StrategyInfo member, in the same one-member shape as
 * StrategiesResponse.
 */
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Model.Model.ServerApi;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Response
{
    [DataContract]
    public class StrategyInfoResponse : IResponse
    {
        [DataMember(Order = 1)]
        public StrategyInfo StrategyInfo { get; set; }
    }
}
