/*
 * Turns Hyperliquid trade and order book streams into one-trade candles and market depth
 * snapshots, caches those snapshots and raises MarketDepthUpdated. Trade batches enter through
 * PublishLiveTrades, which maps each trade to a candle, refreshes the last-trade fields of the
 * cached depth snapshot and then calls the matching live callbacks. Book updates from the socket
 * subscription pass through PublishOfficialBookUpdate to the registered handlers as L4 messages,
 * and HandleStreamingMarketDepthBook folds those into price levels. Snapshots share one dictionary
 * keyed both by normalized symbol and by a composite connection:exchange:symbol key. The REST,
 * socket and premium data clients are also built here, with credentials read from the options.
 */
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects.Sockets;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.DataProviders.Hyperliquid.MarketData;
using GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Services;
using GalteVan.Model.Model;
using HyperLiquid.Net;
using HyperLiquid.Net.Clients;
using HyperLiquid.Net.Interfaces.Clients.BaseApi;
using HyperLiquid.Net.Objects;
using HyperLiquid.Net.Objects.Models;
using HyperLiquid.Net.Objects.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public sealed partial class HyperliquidClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider, IDisposable
    {
        /// <summary>
        /// Null trades are dropped and the batch is materialized once, because it is read again for
        /// candles, for the symbol and for the depth snapshot. Nothing at all is published when no
        /// trade yields a candle, not even the depth snapshot. The depth snapshot is published
        /// before any candle callback runs.
        /// </summary>
        private void PublishLiveTrades(string tradeKey, IEnumerable<HyperLiquidTrade> trades)
        {
            if (trades == null)
            {
                return;
            }

            var materializedTrades = trades
                .Where(x => x != null)
                .ToArray();

            if (materializedTrades.Length == 0)
            {
                return;
            }

            // MapTradeTick returns null for a non-positive price or quantity, so such trades never
            // reach callbacks.
            var candles = materializedTrades
                .Select(MapTradeTick)
                .Where(x => x != null)
                .ToArray();

            if (candles.Length == 0)
            {
                return;
            }

            var targets = new List<Action<string, IEnumerable<ICandle>>>();

            // Every callback list whose key maps through GetLiveTradeKey to this trade key,
            // compared case-insensitively, contributes targets. The Contains check removes
            // duplicates, so a delegate registered under several keys runs once per batch.
            foreach (var pair in _liveCallbacks)
            {
                if (!string.Equals(GetLiveTradeKey(pair.Key), tradeKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each list is copied while its lock is held, and the callbacks are invoked later
                // with no lock held.
                lock (pair.Value)
                {
                    foreach (var target in pair.Value)
                    {
                        if (target != null && !targets.Contains(target))
                        {
                            targets.Add(target);
                        }
                    }
                }
            }

            // The symbol comes from the first trade with a non-blank symbol, and the trade key is
            // used when none has one.
            var symbol = NormalizeSymbol(materializedTrades.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x?.Symbol))?.Symbol);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = tradeKey;
            }

            PublishTradeMarketDepthSnapshot(symbol, materializedTrades);

            foreach (var target in targets)
            {
                target(symbol, candles);
            }
        }

        /// <summary>
        /// Merges the newest trade into the depth snapshot while keeping the existing bid and ask
        /// levels, then caches and publishes the result.
        /// </summary>
        private void PublishTradeMarketDepthSnapshot(
            string symbol,
            IReadOnlyList<HyperLiquidTrade> trades)
        {
            if (string.IsNullOrWhiteSpace(symbol) || trades == null || trades.Count == 0)
            {
                return;
            }

            // Trades are ordered by UTC timestamp and the last one is taken. For trades at
            // 10:00:01 and 10:00:00 in that input order, the 10:00:01 trade wins. OrderBy is
            // stable, so among equal timestamps the one latest in the input wins.
            var latestTrade = trades
                .Where(trade => trade != null && trade.Price > 0)
                .OrderBy(trade => EnsureUtc(trade.Timestamp))
                .LastOrDefault();

            if (latestTrade == null)
            {
                return;
            }

            var normalizedSymbol = NormalizeSymbol(symbol);
            var instrument = ResolveInstrument(normalizedSymbol);
            var tradeTimestamp = EnsureUtc(latestTrade.Timestamp);
            var now = DateTime.UtcNow;

            // The cache is tried by normalized symbol first and then by the instrument's composite
            // key, since CacheMarketDepthSnapshot writes under both.
            _marketDepthSnapshots.TryGetValue(normalizedSymbol, out var existing);
            if (existing == null && instrument != null)
            {
                _marketDepthSnapshots.TryGetValue(BuildMarketDepthKey(instrument), out existing);
            }

            // Bids, asks and provider are carried over from the cached snapshot, or empty and
            // "Hyperliquid" when none exists. LastTradeTime is converted to the configured time
            // zone, while the other timestamps stay in UTC.
            var snapshot = new MarketDepthSnapshot
            {
                Symbol = normalizedSymbol,
                Provider = existing?.Provider ?? "Hyperliquid",
                ReceivedAt = now,
                ReceivedAtUtc = now,
                ProviderTimestampUtc = tradeTimestamp,
                Bids = existing?.Bids ?? Array.Empty<MarketDepthLevel>(),
                Asks = existing?.Asks ?? Array.Empty<MarketDepthLevel>(),
                LastTradePrice = (double)latestTrade.Price,
                LastTradeSize = (double)latestTrade.Quantity,
                LastTradeTime = TimeZoneInfo.ConvertTimeFromUtc(tradeTimestamp, SystemOptions.Instance.TimeZone)
            };

            // With no resolved instrument the snapshot is still cached under its symbol, but
            // PublishMarketDepthSnapshot raises no event.
            CacheMarketDepthSnapshot(instrument, snapshot);
            PublishMarketDepthSnapshot(instrument, snapshot);
        }

        /// <summary>
        /// Builds a flat candle from one trade: O, H, L and C all equal the price. Volume goes to
        /// AskVolume when the buyer was the aggressor and to BidVolume otherwise. For example, a
        /// buy of 2.5 at 100 gives V=2.5, AskVolume=2.5 and BidVolume=0.
        /// </summary>
        private static Candle MapTradeTick(HyperLiquidTrade trade)
        {
            if (trade == null || trade.Price <= 0 || trade.Quantity <= 0)
            {
                return null;
            }

            // In UTC, as the history and the store are.
            var time = EnsureUtc(trade.Timestamp);

            var price = (double)trade.Price;
            var volume = (double)trade.Quantity;
            var buyAggressor = IsBuyAggressor(trade.Side.ToString());

            return new Candle
            {
                t = time,
                ct = time,
                O = price,
                H = price,
                L = price,
                C = price,
                V = volume,
                BidVolume = buyAggressor ? 0.0 : volume,
                AskVolume = buyAggressor ? volume : 0.0,
                TradeCount = 1,
                IsClosed = false,
                IsAggVolume = false
            };
        }

        /// <summary>
        /// The handler is registered before the subscription check, so later calls for an already
        /// subscribed symbol only add handlers and return true. A handler stays registered even
        /// when the subscription attempt fails.
        /// </summary>
        private async Task<bool> SubscribeToOfficialBook(
            string symbol,
            EventHandler<HyperliquidL4BookMessage> handler)
        {
            var handlers = _officialBookHandlers.GetOrAdd(
                symbol,
                _ => new List<EventHandler<HyperliquidL4BookMessage>>());

            if (handler != null)
            {
                lock (handlers)
                {
                    if (!handlers.Contains(handler))
                    {
                        handlers.Add(handler);
                    }
                }
            }

            if (_officialBookSubscriptions.ContainsKey(symbol))
            {
                Message = $"Hyperliquid official book subscribed: {symbol}";
                return true;
            }

            try
            {
                // _socketClient must already exist, which CreateClients provides. The update
                // callback captures the requested symbol as the fallback when the book carries
                // none.
                var subscription = await _socketClient!.FuturesApi.ExchangeData
                    .SubscribeToOrderBookUpdatesAsync(
                        symbol,
                        update => PublishOfficialBookUpdate(symbol, update.Data))
                    .ConfigureAwait(false);

                if (!subscription.Success)
                {
                    Message = subscription.Error?.Message ?? "Hyperliquid official book subscription failed.";
                    LogController.Print(
                        $"Hyperliquid official book subscription failed for {symbol}: {Message}",
                        true);
                    return false;
                }

                // The subscription is stored only on success, so a failed attempt is tried again
                // on the next call for that symbol.
                _officialBookSubscriptions[symbol] = subscription.Data;
                Message = $"Hyperliquid official book subscribed: {symbol}";
                return true;
            }
            catch (Exception exception)
            {
                Message = exception.Message;
                LogController.Print(
                    $"Hyperliquid official book subscription failed for {symbol}: {exception.Message}",
                    true);
                return false;
            }
        }

        /// <summary>
        /// Handlers are found only when the normalized book symbol, or the fallback, equals the key
        /// that SubscribeToOfficialBook registered them under. Otherwise the update is dropped.
        /// </summary>
        private void PublishOfficialBookUpdate(string fallbackSymbol, HyperLiquidOrderBook orderBook)
        {
            if (orderBook == null)
            {
                return;
            }

            var symbol = NormalizeSymbol(orderBook.Symbol);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbol = fallbackSymbol;
            }

            if (!_officialBookHandlers.TryGetValue(symbol, out var handlers))
            {
                return;
            }

            EventHandler<HyperliquidL4BookMessage>[] targets;

            // Handlers are copied under the lock and invoked outside it, so they run with no lock
            // held.
            lock (handlers)
            {
                targets = handlers
                    .Where(x => x != null)
                    .ToArray();
            }

            if (targets.Length == 0)
            {
                return;
            }

            // Each update carries the whole set of levels, so it is flagged as a snapshot rather
            // than a delta.
            var message = new HyperliquidL4BookMessage
            {
                Symbol = symbol,
                Provider = "Hyperliquid Official Book",
                ReceivedAt = DateTime.UtcNow,
                IsSnapshot = true,
                Orders = MapOfficialBookOrders(orderBook, symbol)
            };

            foreach (var target in targets)
            {
                target(this, message);
            }
        }

        /// <summary>
        /// Flattens the book into one entry per price level, bids first and then asks, all stamped
        /// with the book's timestamp. Levels with zero or negative quantity are left out.
        /// </summary>
        private static IReadOnlyList<HyperliquidL4Order> MapOfficialBookOrders(
            HyperLiquidOrderBook orderBook,
            string symbol)
        {
            var timestamp = EnsureUtc(orderBook.Timestamp);
            var orders = new List<HyperliquidL4Order>();

            if (orderBook.Levels?.Bids != null)
            {
                orders.AddRange(orderBook.Levels.Bids
                    .Where(x => x != null && x.Quantity > 0)
                    .Select(x => new HyperliquidL4Order
                    {
                        Symbol = symbol,
                        Side = "bid",
                        Price = x.Price,
                        Size = x.Quantity,
                        Timestamp = timestamp,
                        OrderCount = x.Orders
                    }));
            }

            if (orderBook.Levels?.Asks != null)
            {
                orders.AddRange(orderBook.Levels.Asks
                    .Where(x => x != null && x.Quantity > 0)
                    .Select(x => new HyperliquidL4Order
                    {
                        Symbol = symbol,
                        Side = "ask",
                        Price = x.Price,
                        Size = x.Quantity,
                        Timestamp = timestamp,
                        OrderCount = x.Orders
                    }));
            }

            return orders;
        }

        /// <summary>
        /// Matches the EventHandler signature used by the book handlers. It turns an L4 message
        /// into a snapshot and then caches and publishes it. Messages with no usable symbol, or
        /// whose snapshot reports no market data, are ignored.
        /// </summary>
        private void HandleStreamingMarketDepthBook(
            object sender,
            HyperliquidL4BookMessage message)
        {
            if (message == null)
            {
                return;
            }

            var symbol = NormalizeSymbol(message.Symbol);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return;
            }

            var instrument = ResolveInstrument(symbol);
            var snapshot = BuildMarketDepthSnapshot(message, symbol);
            if (snapshot?.HasMarketData != true)
            {
                return;
            }

            CacheMarketDepthSnapshot(instrument, snapshot);
            PublishMarketDepthSnapshot(instrument, snapshot);
        }

        /// <summary>
        /// Orders are grouped by price, with sizes summed and order counts summed after negatives
        /// are clamped to zero. Bids are sorted high to low and asks low to high. For example, bid
        /// orders at 100 with sizes 1 and 2 and counts 1 and -1 give the level (100, 3, 1).
        /// </summary>
        private static MarketDepthSnapshot BuildMarketDepthSnapshot(
            HyperliquidL4BookMessage message,
            string symbol)
        {
            var orders = message.Orders ?? Array.Empty<HyperliquidL4Order>();
            // A default ReceivedAt is replaced with the current time. The provider timestamp is
            // the latest order timestamp, or this received time when there are no orders.
            var receivedAt = message.ReceivedAt == default ? DateTime.UtcNow : EnsureUtc(message.ReceivedAt);
            var providerTimestamp = orders
                .Where(order => order != null)
                .Select(order => EnsureUtc(order.Timestamp))
                .DefaultIfEmpty(receivedAt)
                .Max();

            return new MarketDepthSnapshot
            {
                Symbol = symbol,
                Provider = message.Provider ?? "Hyperliquid",
                ReceivedAt = receivedAt,
                ReceivedAtUtc = receivedAt,
                ProviderTimestampUtc = providerTimestamp,
                Bids = orders
                    .Where(order => order?.IsBid == true && order.Price > 0 && order.Size > 0)
                    .GroupBy(order => order.Price)
                    .OrderByDescending(group => group.Key)
                    .Select(group => new MarketDepthLevel(
                        (double)group.Key,
                        (double)group.Sum(order => order.Size),
                        group.Sum(order => Math.Max(0, order.OrderCount))))
                    .ToList(),
                Asks = orders
                    .Where(order => order != null && !order.IsBid && order.Price > 0 && order.Size > 0)
                    .GroupBy(order => order.Price)
                    .OrderBy(group => group.Key)
                    .Select(group => new MarketDepthLevel(
                        (double)group.Key,
                        (double)group.Sum(order => order.Size),
                        group.Sum(order => Math.Max(0, order.OrderCount))))
                    .ToList()
            };
        }

        /// <summary>
        /// The same snapshot object is stored under the normalized symbol, taken from the snapshot,
        /// then DpId, then Symbol, and also under the composite key when an instrument is known.
        /// </summary>
        private void CacheMarketDepthSnapshot(Instrument instrument, MarketDepthSnapshot snapshot)
        {
            if (snapshot?.HasMarketData != true)
            {
                return;
            }

            var symbol = NormalizeSymbol(snapshot.Symbol ?? instrument?.DpId ?? instrument?.Symbol);
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                _marketDepthSnapshots[symbol] = snapshot;
            }

            if (instrument != null)
            {
                _marketDepthSnapshots[BuildMarketDepthKey(instrument)] = snapshot;
            }
        }

        /// <summary>
        /// The event needs the instrument's connection id and exchange, so nothing is raised
        /// without an instrument.
        /// </summary>
        private void PublishMarketDepthSnapshot(Instrument instrument, MarketDepthSnapshot snapshot)
        {
            if (instrument == null || snapshot?.HasMarketData != true)
            {
                return;
            }

            var key = BuildMarketDepthKey(instrument);
            MarketDepthUpdated?.Invoke(
                this,
                new MarketDepthUpdatedEventArgs(
                    ResolveMarketDepthConnectionId(instrument),
                    key,
                    ResolveMarketDepthExchange(instrument),
                    NormalizeSymbol(snapshot.Symbol ?? instrument.DpId ?? instrument.Symbol),
                    snapshot));
        }

        /// <summary>
        /// The key has the form connection:EXCHANGE:symbol. For ConnectionId 0, Exchanges " hl "
        /// and a client ConnectionId of 3, it begins "3:HL:" followed by the normalized DpId.
        /// </summary>
        private string BuildMarketDepthKey(Instrument instrument)
        {
            return $"{ResolveMarketDepthConnectionId(instrument)}:{ResolveMarketDepthExchange(instrument)}:{ResolveMarketDepthSymbol(instrument)}";
        }

        private int ResolveMarketDepthConnectionId(Instrument instrument)
        {
            // Zero or negative instrument connection ids fall back to the client's own
            // ConnectionId.
            return instrument?.ConnectionId > 0 ? instrument.ConnectionId : ConnectionId;
        }

        private static string ResolveMarketDepthExchange(Instrument instrument)
        {
            // A null exchange defaults to "CME". Trimming and upper-casing make keys match
            // regardless of case or padding.
            return (instrument?.Exchanges ?? "CME").Trim().ToUpperInvariant();
        }

        private static string ResolveMarketDepthSymbol(Instrument instrument)
        {
            // Prefers DpId, then LocalSymbol, then Symbol. The symbol key in
            // CacheMarketDepthSnapshot skips LocalSymbol, so the two keys can differ for one
            // instrument.
            return NormalizeSymbol(instrument?.DpId ?? instrument?.LocalSymbol ?? instrument?.Symbol);
        }
        /// <summary>
        /// The socket client created here is the one SubscribeToOfficialBook relies on.
        /// </summary>
        private void CreateClients()
        {
            CreateRestClient();

            _socketClient = new HyperLiquidSocketClient(ConfigureSocketOptions);
        }

        private void CreateRestClient()
        {
            // The old REST client is disposed before it is replaced.
            _restClient?.Dispose();
            _restClient = new HyperLiquidRestClient(ConfigureRestOptions);
        }

        /// <summary>
        /// Rebuilds only the REST client, so ConfigureRestOptions picks up the current wallet
        /// credentials, and clears any earlier trading block reason. The socket client is left as
        /// it is.
        /// </summary>
        public void RefreshTradingCredentials()
        {
            CreateRestClient();
            _tradingCredentialBlockReason = null;
            Message = HasCredentials()
                ? "Hyperliquid trading credentials refreshed."
                : "Hyperliquid trading credentials are not configured.";
        }

        private void CreatePremiumDataClient()
        {
            // The premium client is created only for a non-public tier with a URL and a provider
            // set. Otherwise _l4DataClient is cleared to null.
            if (_options.MarketDataTier == HyperliquidMarketDataTier.Public ||
                string.IsNullOrWhiteSpace(_options.PremiumWebSocketUrl) ||
                _options.PremiumDataProvider == HyperliquidPremiumDataProvider.None)
            {
                _l4DataClient = null;
                return;
            }

            _l4DataClient = new HyperliquidPremiumDataClient(
                _options.PremiumDataProvider.ToString(),
                _options.PremiumWebSocketUrl,
                _options.PremiumApiKey);
        }

        private void ConfigureRestOptions(HyperLiquidRestOptions options)
        {
            ConfigureSharedOptions(options);

            // Credentials are attached only when HasCredentials is true. Otherwise the REST client
            // is built without them.
            if (HasCredentials())
            {
                options.ApiCredentials = new HyperLiquidCredentials(
                    _options.MainWalletAddress,
                    _options.ApiWalletPrivateKey);
            }
        }
    }
}
