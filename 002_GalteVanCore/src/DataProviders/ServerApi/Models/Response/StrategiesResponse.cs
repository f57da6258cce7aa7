/*
 * Wrapper the strategies GET reply is deserialized into; ServerClient hands its Strategies list
 * straight back to the caller without filtering it.
 */
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Model.Model.ServerApi;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Response
{
    [DataContract]
    public class StrategiesResponse : IResponse
    {
        [DataMember(Order = 1)]
        public List<Strategy> Strategies { get; set; }
    }
}
