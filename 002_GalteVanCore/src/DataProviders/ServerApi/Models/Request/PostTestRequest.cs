/*
 * Body for the optimizerTest POST, sending the test and strategy texts together with every
 * OptimizerPeriod of the run in one JSON request.
 */
using GalteVan.Core.DataProviders.Interfaces;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Request;

[DataContract]
public class PostTestRequest : IRequest
{
    [DataMember(Order = 1, Name = "test")]
    public string Test { get; set; }

    [DataMember(Order = 2, Name = "strategy")]
    public string Strategy { get; set; }

    [DataMember(Order = 3, Name = "periods")]
    public List<OptimizerPeriod> Periods { get; set; }
}
