/*
 * Declares asynchronous connect and disconnect calls, each taking an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Interfaces;

public interface IAsyncConnectionLifecycle
{
    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);
}
