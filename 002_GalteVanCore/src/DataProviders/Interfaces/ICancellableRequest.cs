/*
 * Extends IRequest with a settable cancellation token carried by the request.
 */
using System.Threading;

namespace GalteVan.Core.DataProviders.Interfaces;

public interface ICancellableRequest: IRequest
{
    public CancellationToken CancellationToken { get; set; }
}
