/*
 * Declares a Hyperliquid L4 book client that connects, subscribes or unsubscribes per symbol and
 * is disposed asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;

namespace GalteVan.Core.DataProviders.Hyperliquid.MarketData;

public interface IHyperliquidL4DataClient : IAsyncDisposable
{
    /// <summary>
    /// Book messages arrive through this event, not as results of the subscribe calls.
    /// </summary>
    event EventHandler<HyperliquidL4BookMessage> L4BookUpdated;

    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task SubscribeL4BookAsync(string symbol, CancellationToken cancellationToken = default);

    Task UnsubscribeL4BookAsync(string symbol, CancellationToken cancellationToken = default);
}
