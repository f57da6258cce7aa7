using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Authentication
{
  /// <summary>
  /// Body of a token request: serialized as JSON under the lower-case names "login" and
  /// "password", login first.
  /// </summary>
  [DataContract]
  public class GetTokenRequest : IRequest
  {
    [DataMember(Order = 1, Name = "login")]
    public string Login { get; set; }

    [DataMember(Order = 2, Name = "password")]
    public string Password { get; set; }
  }
}
