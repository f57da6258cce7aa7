/*
 * Connects to the Hyperliquid exchange through the HyperLiquid.Net REST client. It tests
 * connectivity, gates order routing on wallet credentials, checks agent wallet and builder fee
 * approvals, and lists tradable instruments. The constructor copies the connection settings and
 * builds the clients, so every REST method here assumes _restClient already exists. Approval state
 * is kept in _tradingCredentialBlockReason, IsBuilderFeeApproved and _options, and the outcome of
 * each step is written to Message for the caller to show. Instrument listing pairs perpetual
 * futures with their tickers by name, appends spot instruments, and sorts the combined list by
 * type and then symbol.
 */
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Converters.SystemTextJson;
using GalteVan.Chart;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.DataProviders.Hyperliquid.MarketData;
using GalteVan.Core.DataProviders.Hyperliquid.Models;
using GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Controllers;
using GalteVan.Core.Market;
using GalteVan.Core.Services;
using GalteVan.DB;
using GalteVan.Model.Model;
using HyperLiquid.Net;
using HyperLiquid.Net.Clients;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Order = GalteVan.Core.Market.Order;
using Position = GalteVan.Core.Market.Position;
using EmptyResponse = GalteVan.Core.DataProviders.Binance.Models.Response.EmptyResponse;
using InstrumentsResponse = GalteVan.Core.DataProviders.Hyperliquid.Models.Response.InstrumentsResponse;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public sealed partial class HyperliquidClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider, IDisposable
    {
        private const int MaxHistoricalCandlesPerRequest = 240;
        private const int DirectHistoricalMaxCandlesPerRequest = 240;
        private const int DirectHistoricalMaxRetries = 3;
        private const int MaxProviderFailuresBeforeDirectOnly = 2;
        private const int HistoricalRetentionCandleBuffer = 4800;
        private const double MarketOrderSlippageProtectionPercent = 8d;
        private const int HyperliquidPerpMaxPriceDecimals = 6;
        private const int HyperliquidMaxSignificantPriceFigures = 5;
        /// <summary>
        /// Holds the supplied options or a fresh default instance. MarkBuilderFeeApproved writes
        /// BuilderFeeApproved back into it, so a later EnsureBuilderFeeApprovalAsync returns true
        /// without a network call.
        /// </summary>
        private readonly HyperliquidConnectionOptions _options;
        private CancellationTokenSource _accountSubscriptionCts;
        private HyperliquidAccountWebSocketClient _accountWebSocketClient;
        private IHyperliquidL4DataClient _l4DataClient;
        private HyperLiquidRestClient _restClient;
        private HyperLiquidSocketClient _socketClient;
        private double? _realizedPnl;
        private double? _lastSpotAccountValue;
        private double _lastPerpsAccountValue;
        /// <summary>
        /// Null means trading is not blocked. EnsureAgentWalletApprovedAsync sets it when
        /// credentials are missing, when the key can't be read, or when the agent is not listed.
        /// MarkAgentWalletApprovedFromWalletConnect clears it, but only when credentials exist.
        /// </summary>
        private string _tradingCredentialBlockReason;
        /// <summary>
        /// Built once from HyperliquidSettings.BuilderAddress and exposed read-only through
        /// BuilderTracker.
        /// </summary>
        private readonly BuilderCodeTracker _builderTracker = new(HyperliquidSettings.BuilderAddress, 10);
        /// <summary>
        /// This map and the next two, plus _accountSubscriptions, use the default case-sensitive
        /// string comparer. Most other string-keyed maps below pass
        /// StringComparer.OrdinalIgnoreCase, so keys such as "btc" and "BTC" reach the same entry
        /// there.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<Action<string, IEnumerable<ICandle>>>> _liveCallbacks = new();
        private readonly ConcurrentDictionary<string, CryptoExchange.Net.Objects.Sockets.UpdateSubscription> _liveSubscriptions = new();
        private readonly ConcurrentDictionary<string, CryptoExchange.Net.Objects.Sockets.UpdateSubscription> _liveTradeSubscriptions = new();
        private readonly ConcurrentDictionary<string, CryptoExchange.Net.Objects.Sockets.UpdateSubscription> _officialBookSubscriptions = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, List<EventHandler<HyperliquidL4BookMessage>>> _officialBookHandlers = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, MarketDepthSnapshot> _marketDepthSnapshots = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, int> _marketDepthSubscriptionCounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _marketDepthSymbolsByKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, CryptoExchange.Net.Objects.Sockets.UpdateSubscription> _accountSubscriptions = new();
        private readonly ConcurrentDictionary<string, Order> _ordersByClientId = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _clientIdByGuid = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _guidByClientId = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<long, string> _clientIdByOrderId = new();
        private readonly ConcurrentDictionary<long, double> _filledQuantityByOrderId = new();
        private readonly ConcurrentDictionary<string, Instrument> _instrumentBySymbol = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _activePositionSymbols = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, int> _configuredLeverageBySymbol = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _lastProviderPositionAuditBySymbol = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _processedFillKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Initial and maximum count of one, so only a single caller can hold it at a time.
        /// </summary>
        private readonly SemaphoreSlim _accountStreamLock = new(1, 1);

        /// <summary>
        /// A null configuration gives ConnectionId 0, a null ServerName and a zero TimestampOffset.
        /// Both client builders run inside the constructor, so an exception from either reaches
        /// whoever creates the object.
        /// </summary>
        public HyperliquidClient(
            GalteVan.Core.DataProviders.Common.ClientConfiguration configuration = null,
            HyperliquidConnectionOptions options = null)
        {
            ConnectionId = configuration?.ConnectionId ?? 0;
            ServerName = configuration?.ServerName;
            TimestampOffset = configuration?.TimestampOffset ?? TimeSpan.Zero;
            _options = options ?? new HyperliquidConnectionOptions();
            CreateClients();
            CreatePremiumDataClient();
        }

        public int ConnectionId { get; }

        public TimeSpan TimestampOffset { get; set; }

        public string ServerName { get; set; }

        public string Message { get; set; }

        public bool IsTestMode { get; set; }

        public BuilderCodeTracker BuilderTracker => _builderTracker;

        public IHyperliquidL4DataClient L4DataClient => _l4DataClient;

        public EventHandler<IResponse> OrderStatusChanged { get; set; }

        public EventHandler<IResponse> PositionChanged { get; set; }

        public EventHandler<IResponse> AccountChanged { get; set; }

        public event EventHandler<MarketDepthUpdatedEventArgs> MarketDepthUpdated;

        /// <summary>
        /// Throws rather than returning a failure response, which is why Connect wraps it. On
        /// success it sets Message and returns an empty response. The request argument is not read.
        /// </summary>
        public async Task<IResponse> TestConnection(IRequest request)
        {
            var result = await _restClient.FuturesApi.ExchangeData.GetExchangeInfoAndTickersAsync();
            if (!result.Success)
            {
                throw new InvalidOperationException(result.Error?.Message ?? "Hyperliquid exchange info request failed.");
            }

            Message = "Connected";
            return new EmptyResponse();
        }

        /// <summary>
        /// Turns any exception from TestConnection, including a failed exchange info call, into
        /// false and copies the exception text into Message.
        /// </summary>
        public async Task<bool> Connect(IRequest request)
        {
            try
            {
                await TestConnection(request);
                return true;
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Refuses routing and puts the reason in Message whenever GetTradingBlockReason returns
        /// non-null. Otherwise it awaits account initialization before reporting success, so an
        /// exception from InitAccount propagates to the caller.
        /// </summary>
        public async Task<bool> SubscribeToOrderRouting(IRequest request)
        {
            var blockReason = GetTradingBlockReason();
            if (blockReason != null)
            {
                Message = blockReason;
                return false;
            }

            await InitAccount().ConfigureAwait(false);
            Message = "Hyperliquid order routing connected.";
            return true;
        }

        public bool IsBuilderFeeApproved { get; private set; }

        /// <summary>
        /// Updates both the property and the options. Passing false clears both flags but leaves
        /// Message as it was.
        /// </summary>
        public void MarkBuilderFeeApproved(bool approved)
        {
            IsBuilderFeeApproved = approved;
            _options.BuilderFeeApproved = approved;
            if (approved)
            {
                Message = "Hyperliquid builder fee approved.";
            }
        }

        /// <summary>
        /// Without credentials it returns silently and leaves any existing block reason in place.
        /// </summary>
        public void MarkAgentWalletApprovedFromWalletConnect()
        {
            if (!HasCredentials())
            {
                return;
            }

            _tradingCredentialBlockReason = null;
            Message = "Hyperliquid agent wallet approved.";
        }

        /// <summary>
        /// Clears the block reason first so an earlier failure does not linger. Trading is blocked
        /// only when credentials are missing, the agent key can't be resolved, or the key is
        /// confirmed absent from the main wallet's extra-agent list. A failed lookup, or a thrown
        /// exception other than cancellation, returns true with the problem in Message.
        /// Cancellation propagates to the caller.
        /// </summary>
        public async Task<bool> EnsureAgentWalletApprovedAsync(CancellationToken ct = default)
        {
            _tradingCredentialBlockReason = null;
            if (!HasCredentials())
            {
                _tradingCredentialBlockReason = "Hyperliquid trading requires Connect Wallet to create and approve an agent wallet.";
                Message = _tradingCredentialBlockReason;
                return false;
            }

            // The main address is normalized before the lookup. The agent address comes from
            // ResolveAgentWalletAddress, and a blank result blocks trading.
            var mainAddress = EvmWalletValidator.NormalizeAddress(_options.MainWalletAddress);
            var agentAddress = ResolveAgentWalletAddress();
            if (string.IsNullOrWhiteSpace(agentAddress))
            {
                _tradingCredentialBlockReason = "Hyperliquid trading key could not be read. Reconnect Wallet and approve trading again.";
                Message = _tradingCredentialBlockReason;
                return false;
            }

            try
            {
                var result = await _restClient.FuturesApi.Account.GetExtraAgentsAsync(mainAddress, ct).ConfigureAwait(false);
                if (!result.Success)
                {
                    Message = result.Error?.Message ?? "Hyperliquid trading key validation could not complete.";
                    LogController.PrintDebug($"[HYPERLIQUID] Agent wallet validation skipped for {EvmWalletValidator.ShortAddress(mainAddress)}: {Message}");
                    return true;
                }

                if (AgentListContainsAddress(result.Data, agentAddress))
                {
                    Message = "Hyperliquid agent wallet confirmed.";
                    return true;
                }

                // This is the only branch where a completed lookup blocks trading. The message is
                // logged as well as stored, and a shortened form of both addresses goes to the
                // debug log.
                _tradingCredentialBlockReason = BuildAgentWalletMissingMessage(agentAddress);
                Message = _tradingCredentialBlockReason;
                LogController.Print(_tradingCredentialBlockReason, true);
                LogController.PrintDebug($"[HYPERLIQUID] Saved agent wallet {EvmWalletValidator.ShortAddress(agentAddress)} was not returned by GetExtraAgents for {EvmWalletValidator.ShortAddress(mainAddress)}.");
                return false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Message = "Hyperliquid trading key validation could not complete.";
                LogController.PrintDebug($"[HYPERLIQUID] Agent wallet validation skipped for {EvmWalletValidator.ShortAddress(mainAddress)}: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: the stored approval flag, then builder configuration, then
        /// credentials, then the fee already approved for the builder by the main wallet. This
        /// method never submits an approval; when the approved fee is too low it returns false and
        /// says that the main wallet signer is needed.
        /// </summary>
        public async Task<bool> EnsureBuilderFeeApprovalAsync(CancellationToken ct = default)
        {
            if (_options.BuilderFeeApproved)
            {
                IsBuilderFeeApproved = true;
                Message = "Hyperliquid builder fee approved.";
                return true;
            }

            // Reset before the remaining checks so that every false return below leaves the
            // property false.
            IsBuilderFeeApproved = false;
            if (!HyperliquidSettings.IsBuilderConfigured)
            {
                Message = "Hyperliquid builder fee wallet is not configured.";
                return false;
            }

            if (!HasCredentials())
            {
                Message = "Hyperliquid builder fee approval requires Connect Wallet to create and approve an agent wallet.";
                return false;
            }

            var requestedBuilderAddress = HyperliquidSettings.BuilderAddress;
            var requestedFeePercentage = HyperliquidSettings.BuilderFeePercentage;
            // The query pairs the configured builder address with the main wallet address rather
            // than with the agent wallet.
            var approvedBuilderFee = await _restClient.FuturesApi.Account.GetApprovedBuilderFeeAsync(
                requestedBuilderAddress,
                _options.MainWalletAddress,
                ct).ConfigureAwait(false);
            if (!approvedBuilderFee.Success)
            {
                Message = approvedBuilderFee.Error?.Message ?? "Hyperliquid builder fee approval check failed.";
                return false;
            }

            // Data is boxed and a null becomes 0m, so a missing approval counts as zero. The check
            // passes when the approved fee is at least the requested percentage; for example 0.05
            // approved against 0.05 requested passes, while 0.04 fails.
            if (Convert.ToDecimal((object)approvedBuilderFee.Data ?? 0m) >= requestedFeePercentage)
            {
                IsBuilderFeeApproved = true;
                Message = "Hyperliquid builder fee already approved.";
                return true;
            }

            Message = "Hyperliquid builder fee approval requires the connected main wallet signer; the generated agent wallet cannot approve builder fees.";
            return false;
        }

        /// <summary>
        /// Futures and spot instruments are collected into one list. A failed futures call throws
        /// before spot instruments are fetched.
        /// </summary>
        public async Task<IResponse> GetInstruments(IRequest request)
        {
            var instruments = new List<HyperliquidInstrument>();

            var futuresResult = await _restClient.FuturesApi.ExchangeData.GetExchangeInfoAndTickersAsync();
            if (!futuresResult.Success)
            {
                throw new InvalidOperationException(futuresResult.Error?.Message ?? "Hyperliquid instruments request failed.");
            }

            // Indexes tickers by symbol, ignoring case and skipping blank symbols, and keeps the
            // first ticker when symbols repeat. A null ticker list becomes an empty map, so every
            // instrument is still mapped, with a null ticker.
            var tickers = futuresResult.Data.Tickers?
                .Where(x => !string.IsNullOrWhiteSpace(x.Symbol))
                .GroupBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, HyperLiquidFuturesTicker>(StringComparer.OrdinalIgnoreCase);

            // Drops null entries, unnamed symbols and delisted symbols. A symbol with no matching
            // ticker reaches MapInstrument with a null ticker.
            instruments.AddRange(futuresResult.Data.ExchangeInfo.Symbols
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name) && !x.IsDelisted)
                .Select(x =>
                {
                    tickers.TryGetValue(x.Name, out var ticker);
                    return MapInstrument(x, ticker);
                })
                .ToList());
            instruments.AddRange(await GetSpotInstruments().ConfigureAwait(false));

            // Sorting by Type and then Symbol groups instruments of the same type together and
            // orders them by symbol within each group.
            return new InstrumentsResponse
            {
                Instruments = instruments
                    .OrderBy(x => x.Type)
                    .ThenBy(x => x.Symbol)
                    .ToList()
            };
        }

        public async Task<object> GetInstrument(IRequest request)
        {
            if (await GetInstruments(request) is InstrumentsResponse response)
            {
                return response.Instruments.FirstOrDefault();
            }

            return null;
        }

        public Task<IResponse> FindInstruments(IRequest request)
        {
            return GetInstruments(request);
        }
    }
}
