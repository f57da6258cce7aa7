using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Common.Request;

/// <summary>
/// Order must be set by the sender; the account id and scope key route the cancel.
/// </summary>
[DataContract]
public class CancelOrderRequest : IRequest
{
    [DataMember(Order = 1, Name = "order")]
    public Order Order { get; set; } = null!;

    [DataMember(Order = 2, Name = "externalAccountId")]
    public string? ExternalAccountId { get; set; }

    [DataMember(Order = 3, Name = "providerScopeKey")]
    public string? ProviderScopeKey { get; set; }

    /// <summary>
    /// The provider's order id (or a remembered order reference), for a cancel by id.
    /// </summary>
    [DataMember(Order = 4, Name = "orderId")]
    public string? OrderId { get; set; }

    /// <summary>
    /// What the sender attached to the cancel; an Order there is the order being cancelled.
    /// </summary>
    public RequestArgument? RequestArg { get; set; }
}
