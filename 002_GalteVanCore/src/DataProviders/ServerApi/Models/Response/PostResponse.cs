/*
 * Reply shape for the data POSTs: ServerClient counts a call as successful only when Status is
 * exactly "OK", otherwise it copies Reason into Message.
 */
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.ServerApi.Models;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Response
{
    [DataContract]
    public class PostResponse : IResponse
    {
        [DataMember(Order = 1)]
        public string Status { get; set; }

        [DataMember(Order = 2)]
        public string Reason { get; set; }
    }
}
