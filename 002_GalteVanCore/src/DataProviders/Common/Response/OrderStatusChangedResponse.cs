/*
 * Reports an order whose status changed, along with the external account id and provider scope key
 * it belongs to.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Common.Response;

public class OrderStatusChangedResponse : IResponse
{
    [DataMember(Order = 1, Name = "order")]
    public Order Order { get; set; } = null!;

    [DataMember(Order = 2, Name = "externalAccountId")]
    public string? ExternalAccountId { get; set; }

    [DataMember(Order = 3, Name = "providerScopeKey")]
    public string? ProviderScopeKey { get; set; }
}
