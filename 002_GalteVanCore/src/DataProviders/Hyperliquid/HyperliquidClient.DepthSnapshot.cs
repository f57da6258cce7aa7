/*
 * Builds order-book depth snapshots for an instrument and loads the Hyperliquid spot instrument
 * list, both through the shared _restClient. The depth path turns the instrument's DpId (or
 * Symbol) into a normalized symbol and requests the futures order book. It keeps up to the
 * requested number of non-empty levels per side and hands the snapshot to CacheMarketDepthSnapshot
 * before returning it. The spot loader joins exchange symbols with their tickers into
 * HyperliquidInstrument objects, and it logs any failure and returns an empty list instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using Instrument = GalteVan.Model.Model.Instrument;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public sealed partial class HyperliquidClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Throws ArgumentException when no usable symbol results and InvalidOperationException
        /// when the REST call reports failure; the cancellation token reaches only the order-book
        /// request.
        /// </summary>
        public async Task<MarketDepthSnapshot> GetMarketDepthSnapshotAsync(
            Instrument instrument,
            int depth = 20,
            CancellationToken cancellationToken = default)
        {
            RememberInstrument(instrument);
            // DpId wins whenever it is non-null, even if it is blank, because ?? falls back to
            // Symbol only on null.
            var symbol = NormalizeSymbol(instrument?.DpId ?? instrument?.Symbol);
            if (string.IsNullOrWhiteSpace(symbol))
                throw new ArgumentException("Instrument symbol is required for Hyperliquid market depth.", nameof(instrument));

            var page = await _restClient.FuturesApi.ExchangeData
                .GetOrderBookAsync(symbol, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // When the provider gives no error message, a fixed text is used so the exception
            // never carries a null message.
            if (!page.Success)
                throw new InvalidOperationException(page.Error?.Message ?? "Hyperliquid order book request failed.");

            var orderBook = page.Data;
            // ReceivedAt and ReceivedAtUtc come from two separate UtcNow reads, and
            // ProviderTimestampUtc stays default when no book came back. Filtering runs before
            // Take, so zero-quantity levels do not count toward depth: with depth 20 and three
            // empty levels among the first 23 bids, 20 bids still result. Levels keep the
            // provider's order, and a missing side becomes an empty list, never null.
            var snapshot = new MarketDepthSnapshot
            {
                Symbol = orderBook?.Symbol ?? symbol,
                Provider = "Hyperliquid",
                ReceivedAt = DateTime.UtcNow,
                ReceivedAtUtc = DateTime.UtcNow,
                ProviderTimestampUtc = orderBook is null ? default : EnsureUtc(orderBook.Timestamp),
                Bids = orderBook?.Levels?.Bids?
                    .Where(x => x.Quantity > 0)
                    .Take(depth)
                    .Select(x => new MarketDepthLevel((double)x.Price, (double)x.Quantity, x.Orders))
                    .ToList() ?? new List<MarketDepthLevel>(),
                Asks = orderBook?.Levels?.Asks?
                    .Where(x => x.Quantity > 0)
                    .Take(depth)
                    .Select(x => new MarketDepthLevel((double)x.Price, (double)x.Quantity, x.Orders))
                    .ToList() ?? new List<MarketDepthLevel>()
            };

            // The same object that is cached is returned, so later changes through either
            // reference are seen by both.
            CacheMarketDepthSnapshot(instrument, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Spot markets only, and the request takes no cancellation token.
        /// </summary>
        private async Task<List<HyperliquidInstrument>> GetHyperliquidInstrumentsAsync()
        {
            try
            {
                var page = await _restClient.SpotApi.ExchangeData.GetExchangeInfoAndTickersAsync().ConfigureAwait(false);
                if (!page.Success)
                {
                    LogController.Print($"Hyperliquid spot instruments request failed: {page.Error?.Message ?? "provider returned no error message"}", true);
                    return new List<HyperliquidInstrument>();
                }

                // Tickers are keyed case-insensitively, so "ABC" and "abc" collapse to one entry
                // and the first one seen is kept; with no ticker data the lookup is an empty
                // dictionary.
                var tickers = page.Data?.Tickers?
                    .Where(x => !string.IsNullOrWhiteSpace(x.Symbol))
                    .GroupBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, HyperLiquid.Net.Objects.Models.HyperLiquidTicker>(StringComparer.OrdinalIgnoreCase);

                // Null symbols and symbols with a blank name are skipped, so every instrument
                // returned has a Symbol.
                return page.Data?.ExchangeInfo?.Symbols?
                    .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Name))
                    .Select(CreateInstrumentFromSpotSymbol)
                    .ToList() ?? new List<HyperliquidInstrument>();

                // The local function closes over the tickers dictionary built above, so it must
                // only run after that lookup exists.
                HyperliquidInstrument CreateInstrumentFromSpotSymbol(HyperLiquid.Net.Objects.Models.HyperLiquidSymbol symbol)
                {
                    var displayName = FormatSpotDisplayName(symbol);
                    var originalName = symbol.Name;
                    var ticker = tickers.GetValueOrDefault(symbol.Name);

                    return new HyperliquidInstrument
                    {
                        Symbol = symbol.Name,
                        Description = ticker == null ? originalName : $"{displayName} - spot - {originalName}",
                        Type = HyperliquidMarketType.Spot,
                        QuoteAsset = "USDC",
                        ConnectionId = ConnectionId,
                        QuantityDecimals = symbol.SizeDecimals,
                        Index = symbol.SpotIndex,
                        Multiplier = 1,
                        MarkPrice = ticker?.MarkPrice == null ? 0 : (double)ticker.MarkPrice,
                        MidPrice = ticker?.MidPrice == null ? 0 : (double)ticker.MidPrice,
                        NotionalVolume = ticker?.Volume == null ? 0 : (double)ticker.Volume,
                        PreviousDayPrice = ticker?.PreviousDayPrice == null ? 0 : (double)ticker.PreviousDayPrice
                    };
                }
            }
            catch (Exception ex)
            {
                // This also catches failures raised while building the list, so one bad symbol
                // yields an empty list for all.
                LogController.Print($"Hyperliquid spot instruments request failed: {ex.Message}", true);
                return new List<HyperliquidInstrument>();
            }
        }
    }
}
