using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Binance.Models.Response
{
    /// <summary>
    /// The server clock, in milliseconds since the Unix epoch.
    /// </summary>
    [DataContract]
    public class ServerTimeResponse : IResponse
    {
        [DataMember(Name = "serverTime", Order = 1)]
        public long ServerTime { get; set; }
    }
}
