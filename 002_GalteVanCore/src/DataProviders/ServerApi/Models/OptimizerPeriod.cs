/*
 * Wire model for one optimizer period, carrying isTrades, osTrades, simTrades and strategy as
 * plain strings; Json.NET honours the DataMember names, so these camel-case keys are what the
 * server receives.
 */
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models
{
    [DataContract]
    public class OptimizerPeriod
    {
        [DataMember(Order = 1, Name = "isTrades")]
        public string IsTrades { get; set; }

        [DataMember(Order = 2, Name = "osTrades")]
        public string OsTrades { get; set; }

        [DataMember(Order = 3, Name = "simTrades")]
        public string SimTrades { get; set; }

        [DataMember(Order = 4, Name = "strategy")]
        public string Strategy { get; set; }
    }
}
