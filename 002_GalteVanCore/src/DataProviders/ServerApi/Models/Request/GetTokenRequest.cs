/*
 * Login body posted by both GetToken overloads; its login and password members are serialized as
 * JSON into the token request.
 */
using GalteVan.Core.DataProviders.Interfaces;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.ServerApi.Models.Request;

[DataContract]
public class GetTokenRequest : IRequest
{
    [DataMember(Order = 1, Name = "login")]
    public string Login { get; set; }

    [DataMember(Order = 2, Name = "password")]
    public string Password { get; set; }
}
