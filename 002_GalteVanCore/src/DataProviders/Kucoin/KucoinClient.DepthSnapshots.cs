/*
 * Keeps per-key caches of KuCoin market depth snapshots and reference price quotes, and drops
 * entries once they are stale. It folds ticker best bid/ask and mark/index prices into depth
 * snapshots, tears down every socket and cached state on disconnect, and loads spot and futures
 * instrument lists. Reads and writes for one key share a lock object from
 * _marketDepthSnapshotLocks, so removing a stale entry cannot interleave with storing a new one.
 * The snapshot helpers do not modify their input; each returns either the input unchanged or a new
 * MarketDepthSnapshot with every field copied. Instrument loading calls GetJson, parses the "data"
 * array, deduplicates it and upserts the result into _instrumentCatalog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Websockets;
using GalteVan.Core.DataProviders.MarketDepth;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin;

public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider
{
   /// <summary>
   /// Returns the cached quote only while it is still fresh. A stale quote is removed under the
   /// key's lock, so the caller gets null and a concurrent TryCacheReferencePriceQuote cannot slip
   /// between the check and the removal.
   /// </summary>
   private GalteVan.Core.DataProviders.Kucoin.Models.Response.KucoinReferencePriceQuote GetReferencePriceQuote(string key)
   {
      lock (_marketDepthSnapshotLocks.GetOrAdd(key, _ => new object()))
      {
         if (!_referencePriceQuotes.TryGetValue(key, out var quote))
            return null;
         if (KucoinMarketDepthRecoveryPolicy.IsFresh(quote, DateTime.UtcNow))
            return quote;

         _referencePriceQuotes.TryRemove(key, out _);
         return null;
      }
   }

   /// <summary>
   /// Rejects a stale incoming quote before taking the lock. The cached quote is kept only when it
   /// is still fresh and strictly newer. For example, a cached quote stamped 10:00:05 beats an
   /// incoming one stamped 10:00:03, and equal timestamps let the incoming quote replace it. A
   /// stale cached quote is replaced whatever its timestamp.
   /// </summary>
   private bool TryCacheReferencePriceQuote(string key, GalteVan.Core.DataProviders.Kucoin.Models.Response.KucoinReferencePriceQuote quote, DateTime nowUtc)
   {
      if (!KucoinMarketDepthRecoveryPolicy.IsFresh(quote, nowUtc))
         return false;

      lock (_marketDepthSnapshotLocks.GetOrAdd(key, _ => new object()))
      {
         if (_referencePriceQuotes.TryGetValue(key, out var existing)
             && KucoinMarketDepthRecoveryPolicy.IsFresh(existing, nowUtc)
             && EnsureUtc(existing.TimestampUtc) > EnsureUtc(quote.TimestampUtc))
            return false;

         _referencePriceQuotes[key] = quote;
         return true;
      }
   }

   /// <summary>
   /// snapshotWasStale tells the caller whether a snapshot had expired or was simply absent. A
   /// blank key returns false before any lock object is created for it.
   /// </summary>
   private bool TryGetFreshMarketDepthSnapshot(string key, DateTime nowUtc, out MarketDepthSnapshot snapshot, out bool snapshotWasStale)
   {
      snapshot = null;
      snapshotWasStale = false;
      if (string.IsNullOrWhiteSpace(key))
         return false;

      lock (_marketDepthSnapshotLocks.GetOrAdd(key, _ => new object()))
      {
         if (!_marketDepthSnapshots.TryGetValue(key, out snapshot))
            return false;

         if (KucoinMarketDepthRecoveryPolicy.IsFresh(snapshot, nowUtc))
            return true;

         snapshotWasStale = true;
         _marketDepthSnapshots.TryRemove(key, out _);
         snapshot = null;
         return false;
      }
   }

   /// <summary>
   /// Because &amp;&amp; binds tighter than ||, the snapshot comes back unchanged when it is null,
   /// when the quote is not fresh, or when both the bid and ask prices are non-positive. A quote
   /// with only one valid side still merges that side.
   /// </summary>
   private static MarketDepthSnapshot ApplyTickerQuote(MarketDepthSnapshot snapshot, KucoinTickerQuote quote, int depth)
   {
      if (snapshot == null || !KucoinMarketDepthRecoveryPolicy.IsFresh(quote, DateTime.UtcNow) || quote.BestBidPrice <= 0 && quote.BestAskPrice <= 0)
         return snapshot;

      var tickerTimestampUtc = EnsureUtc(quote.Timestamp);

      // The " + ticker" suffix is appended only when the provider text does not already contain
      // "ticker", so repeated merges do not stack suffixes. ReceivedAt and ProviderTimestampUtc
      // take the later of the two values. The last trade time moves only when the ticker carries a
      // positive last price and a non-default timestamp.
      return new MarketDepthSnapshot
      {
         Symbol = snapshot.Symbol,
         Provider = snapshot.Provider?.Contains("ticker", StringComparison.OrdinalIgnoreCase) == true ? snapshot.Provider : snapshot.Provider + " + ticker",
         ReceivedAt = quote.Timestamp > snapshot.ReceivedAt ? quote.Timestamp : snapshot.ReceivedAt,
         ReceivedAtUtc = snapshot.ReceivedAtUtc,
         ProviderTimestampUtc = tickerTimestampUtc > snapshot.ProviderTimestampUtc ? tickerTimestampUtc : snapshot.ProviderTimestampUtc,
         ProviderSequence = snapshot.ProviderSequence,
         ProviderSequenceScope = snapshot.ProviderSequenceScope,
         Bids = MergeBestLevel(snapshot.Bids, quote.BestBidPrice, quote.BestBidSize, depth, true),
         Asks = MergeBestLevel(snapshot.Asks, quote.BestAskPrice, quote.BestAskSize, depth, false),
         LastTradePrice = quote.LastPrice > 0 ? quote.LastPrice : snapshot.LastTradePrice,
         LastTradeSize = snapshot.LastTradeSize,
         LastTradeTime = quote.LastPrice > 0 && tickerTimestampUtc != default ? ToChartTime(tickerTimestampUtc) : snapshot.LastTradeTime,
         MarkPrice = snapshot.MarkPrice,
         IndexPrice = snapshot.IndexPrice,
         ReferencePriceTimestampUtc = snapshot.ReferencePriceTimestampUtc,
         ReferencePriceReceivedAtUtc = snapshot.ReferencePriceReceivedAtUtc
      };
   }

   /// <summary>
   /// Mark and index prices are taken from the quote as they are, while the provider timestamp only
   /// moves forward. Bids, asks and trade fields pass through untouched.
   /// </summary>
   private static MarketDepthSnapshot ApplyReferencePriceQuote(MarketDepthSnapshot snapshot, GalteVan.Core.DataProviders.Kucoin.Models.Response.KucoinReferencePriceQuote quote)
   {
      if (snapshot == null || !KucoinMarketDepthRecoveryPolicy.IsFresh(quote, DateTime.UtcNow))
         return snapshot;

      return new MarketDepthSnapshot
      {
         Symbol = snapshot.Symbol,
         Provider = snapshot.Provider,
         ReceivedAt = snapshot.ReceivedAt,
         ReceivedAtUtc = snapshot.ReceivedAtUtc,
         ProviderTimestampUtc = quote.TimestampUtc > snapshot.ProviderTimestampUtc ? quote.TimestampUtc : snapshot.ProviderTimestampUtc,
         ProviderSequence = snapshot.ProviderSequence,
         ProviderSequenceScope = snapshot.ProviderSequenceScope,
         Bids = snapshot.Bids,
         Asks = snapshot.Asks,
         LastTradePrice = snapshot.LastTradePrice,
         LastTradeSize = snapshot.LastTradeSize,
         LastTradeTime = snapshot.LastTradeTime,
         MarkPrice = quote.MarkPrice,
         IndexPrice = quote.IndexPrice,
         ReferencePriceTimestampUtc = quote.TimestampUtc,
         ReferencePriceReceivedAtUtc = quote.ReceivedAtUtc
      };
   }

   /// <summary>
   /// A null quote still yields a snapshot, with empty sides, a zero last price and times set to
   /// the current UTC time. The "KuCoin ticker" label is the exact value that IsTickerOnlySnapshot
   /// matches.
   /// </summary>
   private static MarketDepthSnapshot BuildSnapshotFromTicker(string symbol, KucoinTickerQuote quote)
   {
      var quoteTimestampUtc = quote != null ? EnsureUtc(quote.Timestamp) : DateTime.UtcNow;
      var receivedAt = quote?.ReceivedAtUtc ?? DateTime.UtcNow;

      return new MarketDepthSnapshot
      {
         Symbol = symbol,
         Provider = "KuCoin ticker",
         ReceivedAt = quote?.Timestamp ?? DateTime.UtcNow,
         ReceivedAtUtc = receivedAt,
         ProviderTimestampUtc = quoteTimestampUtc,
         ProviderSequence = quote?.ProviderSequence,
         ProviderSequenceScope = "KuCoinTicker",
         Bids = quote != null && quote.BestBidPrice > 0 ? new[] { new MarketDepthLevel(quote.BestBidPrice, quote.BestBidSize, 0) } : Array.Empty<MarketDepthLevel>(),
         Asks = quote != null && quote.BestAskPrice > 0 ? new[] { new MarketDepthLevel(quote.BestAskPrice, quote.BestAskSize, 0) } : Array.Empty<MarketDepthLevel>(),
         LastTradePrice = quote?.LastPrice ?? 0,
         LastTradeTime = quote != null && quote.LastPrice > 0 ? ToChartTime(quoteTimestampUtc) : default
      };
   }

   /// <summary>
   /// Matches the whole provider text, ignoring case, so a merged depth snapshot labelled with a "
   /// + ticker" suffix is not treated as ticker-only.
   /// </summary>
   private static bool IsTickerOnlySnapshot(MarketDepthSnapshot snapshot)
   {
      return string.Equals(snapshot?.Provider, "KuCoin ticker", StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// A missing snapshot, or one without depth, counts as shallow. Otherwise the requested depth is
   /// clamped to the range 1 to 5. The snapshot is shallow only if more than 2 levels were asked
   /// for and both sides fall short. For example, requesting 10 gives a requirement of 5; 3 bids
   /// and 5 asks is not shallow, while 1 bid and 1 ask is.
   /// </summary>
   private static bool IsShallowDepthSnapshot(MarketDepthSnapshot snapshot, int requestedDepth)
   {
      if (snapshot?.HasDepth != true)
         return true;

      const int providerNativeDepth = 5;
      var requiredLevels = Math.Min(Math.Max(1, requestedDepth), providerNativeDepth);
      var bidLevels = snapshot.Bids?.Count ?? 0;
      var askLevels = snapshot.Asks?.Count ?? 0;

      return requestedDepth > 2 && bidLevels < requiredLevels && askLevels < requiredLevels;
   }

   /// <summary>
   /// A non-positive ticker price leaves the existing levels in place, trimmed to depth, or empty
   /// if there are none. Otherwise the ticker level becomes the new top. Levels at the same price,
   /// and levels better than it (higher bids, lower asks), are dropped. For example, bids [101,
   /// 100, 99] with a ticker bid of 100.5 become [100.5, 100, 99]. A negative size is clamped to 0,
   /// and a depth of 0 or less still keeps one level.
   /// </summary>
   private static IReadOnlyList<MarketDepthLevel> MergeBestLevel(IReadOnlyList<MarketDepthLevel> levels, double price, double size, int depth, bool isBid)
   {
      if (price <= 0)
         return (IReadOnlyList<MarketDepthLevel>)levels?.Take(Math.Max(1, depth)).ToList() ?? Array.Empty<MarketDepthLevel>();

      var merged = new List<MarketDepthLevel> { new(price, Math.Max(0, size), 0) };
      if (levels != null)
      {
         foreach (var level in levels)
         {
            if (Math.Abs(level.Price - price) < double.Epsilon)
               continue;
            if (isBid && level.Price > price)
               continue;
            if (!isBid && level.Price < price)
               continue;

            merged.Add(level);
         }
      }

      return (isBid ? merged.OrderByDescending(x => x.Price) : merged.OrderBy(x => x.Price)).Take(Math.Max(1, depth)).ToList();
   }

   /// <summary>
   /// Copies every field and trims each side to at least one level. A null side becomes an empty
   /// list.
   /// </summary>
   private static MarketDepthSnapshot TrimDepthSnapshot(MarketDepthSnapshot snapshot, int depth)
   {
      if (snapshot == null)
         return null;

      return new MarketDepthSnapshot
      {
         Symbol = snapshot.Symbol,
         Provider = snapshot.Provider,
         ReceivedAt = snapshot.ReceivedAt,
         ReceivedAtUtc = snapshot.ReceivedAtUtc,
         ProviderTimestampUtc = snapshot.ProviderTimestampUtc,
         ProviderSequence = snapshot.ProviderSequence,
         ProviderSequenceScope = snapshot.ProviderSequenceScope,
         Bids = (IReadOnlyList<MarketDepthLevel>)snapshot.Bids?.Take(Math.Max(1, depth)).ToList() ?? Array.Empty<MarketDepthLevel>(),
         Asks = (IReadOnlyList<MarketDepthLevel>)snapshot.Asks?.Take(Math.Max(1, depth)).ToList() ?? Array.Empty<MarketDepthLevel>(),
         LastTradePrice = snapshot.LastTradePrice,
         LastTradeSize = snapshot.LastTradeSize,
         LastTradeTime = snapshot.LastTradeTime,
         MarkPrice = snapshot.MarkPrice,
         IndexPrice = snapshot.IndexPrice,
         ReferencePriceTimestampUtc = snapshot.ReferencePriceTimestampUtc,
         ReferencePriceReceivedAtUtc = snapshot.ReferencePriceReceivedAtUtc
      };
   }

   /// <summary>
   /// Clears the private-socket flag and cancels the subscription tokens and live states before any
   /// socket is closed, so worker loops see cancellation first. Returns an already completed task,
   /// since all the work runs synchronously.
   /// </summary>
   public Task Disconnect()
   {
      _privateWebSocketsStarted = false;
      if (!_publicKlineSubscriptionsCts.IsCancellationRequested)
         _publicKlineSubscriptionsCts.Cancel();
      if (!_marketDepthSubscriptionsCts.IsCancellationRequested)
         _marketDepthSubscriptionsCts.Cancel();

      foreach (var state in _liveSubscriptionStates.Values)
         state.Cancel();

      _accountPollingCts?.Cancel();
      _accountPollingCts?.Dispose();
      _accountPollingCts = null;

      // Socket ids are copied into a list first, so the dictionaries are not enumerated while
      // sockets close or while they are cleared below.
      var sockets = _liveWebSockets.Values
                                  .Concat(_liveTradeWebSockets.Values)
                                  .Concat(_marketDepthWebSockets.Values)
                                  .Concat(_tickerWebSockets.Values)
                                  .Concat(_instrumentWebSockets.Values)
                                  .Concat(_privateWebSockets.Values)
                                  .ToList();
      foreach (var socketId in sockets)
      {
         // Each close is isolated, so one failing socket does not stop the others from closing or
         // skip the state reset that follows.
         try
         {
            _webSocketClient?.CloseWebSocketInstance(socketId, false);
         }
         catch (Exception ex)
         {
            LogController.PrintDebug($"[KUCOIN] Error closing WebSocket during disconnect: {ex.Message}");
         }
      }

      // Clears every cache, worker map, lease, order index and lock map. The nullable account
      // settings are reset too, so they are looked up again on the next use.
      _liveWebSockets.Clear();
      _liveTradeWebSockets.Clear();
      _liveCallbacks.Clear();
      _liveSubscriptionStates.Clear();
      _liveSubscriptionWorkers.Clear();
      _liveSubscriptionLocks.Clear();
      _liveTimeframeAggregators.Clear();
      _marketDepthWebSockets.Clear();
      _tickerWebSockets.Clear();
      _instrumentWebSockets.Clear();
      _marketDepthSocketDepths.Clear();
      _marketDepthSubscriptionWorkers.Clear();
      _marketDepthLeases.Clear();
      _privateWebSockets.Clear();
      _privateSubscriptionWorkers.Clear();
      _privateReconciliationQueue.Clear();
      _marketDepthSnapshots.Clear();
      _tickerQuotes.Clear();
      _referencePriceQuotes.Clear();
      _marketDepthSnapshotLocks.Clear();
      _activeFuturesPositionSymbols.Clear();
      _liveOrdersByClientOid.Clear();
      _liveOrdersByOrderId.Clear();
      _linkedLiveOrdersByClientOid.Clear();
      _linkedLiveOrdersByOrderId.Clear();
      _spotOrderReplacements.Clear();
      _reconciliationSafetyHolds.Clear();
      _futuresMarginModes.Clear();
      _actualFeeRates.Clear();
      _initialFuturesAccountEquity.Clear();
      _futuresPositionRouting.Clear();
      _futuresPositionMode = null;
      _usesLegacySpotHfAccount = null;
      // Resets the queued-refresh flag atomically, the same way other threads set it.
      Interlocked.Exchange(ref _accountRefreshQueued, 0);
      _marketDepthSubscriptionLocks.Clear();

      return Task.CompletedTask;
   }

   /// <summary>
   /// Runs Disconnect to completion first, then detaches the unexpected-close handler before
   /// disposing the socket client, the cancellation sources, the rate limiter and the HTTP client.
   /// </summary>
   public void Dispose()
   {
      Disconnect().Wait();
      if (_webSocketClient != null)
         _webSocketClient.WebSocketClosedUnexpectedly -= HandleKucoinWebSocketClosedUnexpectedly;
      _webSocketClient?.Dispose();
      _publicKlineSubscriptionsCts.Dispose();
      _marketDepthSubscriptionsCts.Dispose();
      _privateRateLimits.Dispose();
      _httpClient.Dispose();
   }
   private async Task<List<KucoinInstrument>> GetSpotInstruments()
   {
      // A response without a "data" array returns an empty list and leaves the catalog unchanged.
      var json = await GetJson($"{_spotBaseUrl}/api/v2/symbols");
      if (json["data"] is not JArray data)
         return new List<KucoinInstrument>();

      var instruments = ParseSpotInstruments(data, ConnectionId);
      _instrumentCatalog.UpsertRange(instruments);
      return instruments;
   }

   /// <summary>
   /// Status comes from the enableTrading flag. Several fields share a source: TickSize and
   /// PriceIncrement come from priceIncrement, LotSize and BaseIncrement from baseIncrement, and
   /// Notional and MinFunds from minFunds. The spot multiplier is fixed at 1.
   /// </summary>
   internal static List<KucoinInstrument> ParseSpotInstruments(JArray data, int connectionId)
   {
      if (data == null)
         return new List<KucoinInstrument>();

      return DeduplicateInstrumentPayload(data
         .Select(item => new KucoinInstrument
         {
            Type = KucoinMarketType.Spot,
            Symbol = item["symbol"]?.ToString(),
            BaseAsset = item["baseCurrency"]?.ToString(),
            QuoteAsset = item["quoteCurrency"]?.ToString(),
            Market = item["market"]?.ToString(),
            Status = ToBool(item["enableTrading"]) ? "TRADING" : "DISABLED",
            Description = $"{item["baseCurrency"]}/{item["quoteCurrency"]}",
            TickSize = ToDouble(item["priceIncrement"]),
            LotSize = ToDouble(item["baseIncrement"]),
            Notional = ToDouble(item["minFunds"]),
            BaseMinSize = ToDouble(item["baseMinSize"]),
            BaseMaxSize = ToDouble(item["baseMaxSize"]),
            BaseIncrement = ToDouble(item["baseIncrement"]),
            QuoteIncrement = ToDouble(item["quoteIncrement"]),
            PriceIncrement = ToDouble(item["priceIncrement"]),
            MinFunds = ToDouble(item["minFunds"]),
            Multiplier = 1,
            ConnectionId = connectionId
         })
         .Where(x => !string.IsNullOrWhiteSpace(x.Symbol))).ToList();
   }

   /// <summary>
   /// Behaves like GetSpotInstruments, but reads the active futures contracts endpoint.
   /// </summary>
   private async Task<List<KucoinInstrument>> GetFuturesInstruments()
   {
      var json = await GetJson($"{_futuresBaseUrl}/api/v1/contracts/active");
      if (json["data"] is not JArray data)
         return new List<KucoinInstrument>();

      var instruments = ParseFuturesInstruments(data, ConnectionId);
      _instrumentCatalog.UpsertRange(instruments);
      return instruments;
   }

   internal static List<KucoinInstrument> ParseFuturesInstruments(JArray data, int connectionId)
   {
      if (data == null)
         return new List<KucoinInstrument>();

      return DeduplicateInstrumentPayload(data
         .Where(item => IsSupportedFuturesSettlement(item["settleCurrency"]?.ToString()))
         .Where(item => IsActiveFuturesContract(item["status"]?.ToString()))
         .Select(item => new KucoinInstrument
         {
            Type = KucoinMarketType.Futures,
            Symbol = item["symbol"]?.ToString(),
            BaseAsset = item["baseCurrency"]?.ToString() ?? item["rootSymbol"]?.ToString(),
            QuoteAsset = item["quoteCurrency"]?.ToString() ?? item["settleCurrency"]?.ToString(),
            Market = item["type"]?.ToString(),
            Status = item["status"]?.ToString(),
            Description = item["underlyingSymbol"]?.ToString(),
            TickSize = ToDouble(item["tickSize"]),
            LotSize = ToDouble(item["lotSize"]),
            Notional = ToDouble(item["minRiskLimit"]),
            Multiplier = ToDouble(item["multiplier"]),
            MaxLeverage = Math.Max(1, (int)Math.Round(ToDouble(item["maxLeverage"], 1d))),
            MaxOrderQty = ToDouble(item["maxOrderQty"]),
            MarketMaxOrderQty = ToDouble(item["marketMaxOrderQty"]),
            MaxPrice = ToDouble(item["maxPrice"]),
            MaxRiskLimit = ToDouble(item["maxRiskLimit"]),
            RiskStep = ToDouble(item["riskStep"]),
            InitialMarginRate = ToDouble(item["initialMargin"], ToDouble(item["initialMarginRate"])),
            MaintenanceMarginRate = ToDouble(item["maintainMargin"], ToDouble(item["maintainMarginRate"])),
            ConnectionId = connectionId
         })
         .Where(x => !string.IsNullOrWhiteSpace(x.Symbol))).ToList();
   }

   /// <summary>
   /// Groups by connection id, market type and trimmed symbol, ignoring case, so "btcusdt" and
   /// "BTCUSDT " collapse into one entry. The first occurrence in input order wins. Null entries
   /// and blank symbols are dropped, and a null input gives an empty list.
   /// </summary>
   internal static IReadOnlyList<KucoinInstrument> DeduplicateInstrumentPayload(IEnumerable<KucoinInstrument> instruments)
   {
      return (instruments ?? Enumerable.Empty<KucoinInstrument>())
         .Where(instrument => instrument != null && !string.IsNullOrWhiteSpace(instrument.Symbol))
         .GroupBy(instrument => $"{instrument.ConnectionId}:{instrument.Type}:{instrument.Symbol.Trim()}", StringComparer.OrdinalIgnoreCase)
         .Select(group => group.First())
         .ToList();
   }

   /// <summary>
   /// Only USDT and USDC count, in any letter case. A null or other currency returns false.
   /// </summary>
   internal static bool IsSupportedFuturesSettlement(string settlementCurrency)
   {
      return string.Equals(settlementCurrency, "USDT", StringComparison.OrdinalIgnoreCase)
            || string.Equals(settlementCurrency, "USDC", StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// A blank status counts as active, so contracts without a status field are kept. Otherwise only
   /// OPEN, ACTIVE or TRADING pass, in any letter case.
   /// </summary>
   internal static bool IsActiveFuturesContract(string status)
   {
      if (string.IsNullOrWhiteSpace(status))
         return true;

      return string.Equals(status, "OPEN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "ACTIVE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "TRADING", StringComparison.OrdinalIgnoreCase);
   }
}
