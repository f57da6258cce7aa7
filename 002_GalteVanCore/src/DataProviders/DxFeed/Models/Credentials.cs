/*
 * Login and password pair, serialized by data contract under the member names "login" and
 * "password", in that order.
 */
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.DxFeed.Models
{
  [DataContract]
  public class Credentials
  {
    [DataMember(Order = 1, Name = "login")]
    public string Login { get; set; }

    [DataMember(Order = 2, Name = "password")]
    public string Password { get; set; }
  }
}
