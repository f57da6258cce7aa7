/*
 * Reply to the token POST: on Status "OK" the parameterless GetToken stores Token and uses it as
 * the bearer header; otherwise Reason goes to Message.
 */
using GalteVan.Core.DataProviders.Interfaces;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Response;

[DataContract]
public class TokenResponse : IResponse
{
    [DataMember(Order = 1)]
    public string Status { get; set; }

    [DataMember(Order = 2)]
    public string Reason { get; set; }

    [DataMember(Order = 2)]
    public string Token { get; set; }
}
