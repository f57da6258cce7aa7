/*
 * Carries a new order to submit, along with the external account id and provider scope key,
 * serialized under the name and position set on each DataMember.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Common.Request;

[DataContract]
public class SubmitOrderRequest : IRequest
{
    [DataMember(Order = 1, Name = "order")]
    public Order Order { get; set; } = null!;

    [DataMember(Order = 2, Name = "externalAccountId")]
    public string? ExternalAccountId { get; set; }

    [DataMember(Order = 3, Name = "providerScopeKey")]
    public string? ProviderScopeKey { get; set; }
}
