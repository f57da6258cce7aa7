using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Interfaces;

/// <summary>
/// Exact client-identity lookup used to resolve durable submit ambiguity.
/// Passive recent-order enumeration must not satisfy this contract.
/// </summary>
public interface IClientOrderReconciliationProvider
{
    /// <summary>
    /// One exact lookup per request, taking the request and an optional token.
    /// </summary>
    Task<ClientOrderReconciliationResult> ReconcileClientOrderAsync(
        ClientOrderReconciliationRequest request,
        CancellationToken cancellationToken = default);
}
