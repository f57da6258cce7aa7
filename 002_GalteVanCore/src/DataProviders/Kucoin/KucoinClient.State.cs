using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Binance.Models.Response;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Websockets;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// The client's construction and state: hosts, HTTP and WebSocket clients, the live, depth and
/// private socket maps, the order and position bookkeeping the other parts share, the provider
/// events, and the connection test, account summaries, kline pages and order-capability answers.
/// </summary>
public sealed partial class KucoinClient
{
	private const int MaxSpotCandlesPerRequest = 1500;
	private const int MaxFuturesCandlesPerRequest = 500;
	private const int MaxSpotFeeLookupSelection = 50;
	private const int MaxFuturesFeeLookupSelection = 20;
	private const int InitialLiveJoinLookbackCandles = 3;
	private const int KucoinArchiveIndexMaxKeys = 1000;
	private const string KucoinArchiveSequence = "KuCoinArchive";

	/// <summary>
	/// The historical-data bucket, shared with KucoinArchiveDataBuilder.
	/// </summary>
	public static string ArchiveBaseUrl { get; set; } = "https://historical-data.kucoin.com";

	private readonly string _futuresBaseUrl;
	private readonly bool _loadSpot;
	private readonly bool _loadFutures;
	private readonly KucoinWebSocketClient _webSocketClient;
	private readonly KucoinInstrumentCatalog _instrumentCatalog = new();
	private readonly KucoinSpotOrderReplacementTransition _spotOrderReplacements;
	private readonly KucoinMarketDepthLeaseRegistry _marketDepthLeases = new();
	private readonly CancellationTokenSource _publicKlineSubscriptionsCts = new();
	private readonly CancellationTokenSource _marketDepthSubscriptionsCts = new();
	private readonly SemaphoreSlim _spotAccountTypeGate = new(1, 1);
	private readonly SemaphoreSlim _orderReconciliationGate = new(1, 1);
	private readonly SemaphoreSlim _accountRefreshGate = new(1, 1);

	private readonly ConcurrentDictionary<string, List<Action<string, IEnumerable<ICandle>>>> _liveCallbacks = new();
	private readonly ConcurrentDictionary<string, KucoinLiveSubscriptionState> _liveSubscriptionStates = new();
	private readonly ConcurrentDictionary<string, byte> _liveSubscriptionWorkers = new();
	private readonly ConcurrentDictionary<string, SemaphoreSlim> _liveSubscriptionLocks = new();
	private readonly ConcurrentDictionary<string, KucoinLiveTimeframeAggregator> _liveTimeframeAggregators = new();
	private readonly ConcurrentDictionary<string, Guid> _liveWebSockets = new();
	private readonly ConcurrentDictionary<string, Guid> _liveTradeWebSockets = new();

	private readonly ConcurrentDictionary<string, Guid> _marketDepthWebSockets = new();
	private readonly ConcurrentDictionary<string, Guid> _tickerWebSockets = new();
	private readonly ConcurrentDictionary<string, Guid> _instrumentWebSockets = new();
	private readonly ConcurrentDictionary<string, int> _marketDepthSocketDepths = new();
	private readonly ConcurrentDictionary<string, byte> _marketDepthSubscriptionWorkers = new();
	private readonly ConcurrentDictionary<string, SemaphoreSlim> _marketDepthSubscriptionLocks = new();
	private readonly ConcurrentDictionary<string, MarketDepthSnapshot> _marketDepthSnapshots = new();
	private readonly ConcurrentDictionary<string, object> _marketDepthSnapshotLocks = new();
	private readonly ConcurrentDictionary<string, KucoinTickerQuote> _tickerQuotes = new();
	private readonly ConcurrentDictionary<string, KucoinReferencePriceQuote> _referencePriceQuotes = new();

	private readonly ConcurrentDictionary<string, Guid> _privateWebSockets = new();
	private readonly ConcurrentDictionary<string, byte> _privateSubscriptionWorkers = new();
	private readonly ConcurrentDictionary<KucoinMarketType, byte> _privateReconciliationQueue = new();
	private readonly ConcurrentDictionary<string, string> _futuresMarginModes = new(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, byte> _activeFuturesPositionSymbols = new(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, KucoinFuturesRoutingIdentity> _futuresPositionRouting = new(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, KucoinCachedFeeRate> _actualFeeRates = new(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<string, double> _initialFuturesAccountEquity = new(StringComparer.OrdinalIgnoreCase);

	private CancellationTokenSource _accountPollingCts;
	private bool _privateWebSocketsStarted;
	private bool? _usesLegacySpotHfAccount;
	private int? _futuresPositionMode;
	private int _accountRefreshQueued;

	/// <summary>
	/// The hosts are KuCoin's (or its sandbox's) unless a server name is given, by the
	/// configuration or the connection options; that one host then serves spot, futures and the
	/// WebSocket tokens.
	/// </summary>
	public KucoinClient(ClientConfiguration configuration, KucoinConnectionOptions options)
	{
		_options = options ?? new KucoinConnectionOptions();
		ConnectionId = configuration?.ConnectionId ?? 0;
		TimestampOffset = configuration?.TimestampOffset ?? TimeSpan.Zero;
		ServerName = !string.IsNullOrWhiteSpace(configuration?.ServerName) ? configuration.ServerName : _options.ServerName;
		_loadSpot = _options.LoadSpot;
		_loadFutures = _options.LoadFutures;

		var serverName = string.IsNullOrWhiteSpace(ServerName) ? null : ServerName.Trim().TrimEnd('/');
		_spotBaseUrl = serverName ?? (_options.UseSandbox ? "https://openapi-sandbox.kucoin.com" : "https://api.kucoin.com");
		_futuresBaseUrl = serverName ?? (_options.UseSandbox ? "https://api-sandbox-futures.kucoin.com" : "https://api-futures.kucoin.com");

		_httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
		_privateRateLimits = new KucoinPrivateRateLimitCoordinator();
		_liveOrdersByClientOid = new ConcurrentDictionary<string, Order>(StringComparer.OrdinalIgnoreCase);
		_liveOrdersByOrderId = new ConcurrentDictionary<string, Order>(StringComparer.OrdinalIgnoreCase);
		_linkedLiveOrdersByClientOid = new ConcurrentDictionary<string, IReadOnlyList<Order>>(StringComparer.OrdinalIgnoreCase);
		_linkedLiveOrdersByOrderId = new ConcurrentDictionary<string, IReadOnlyList<Order>>(StringComparer.OrdinalIgnoreCase);
		_reconciliationSafetyHolds = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		_spotOrderReplacements = new KucoinSpotOrderReplacementTransition(_liveOrdersByOrderId, _liveOrdersByClientOid, _linkedLiveOrdersByOrderId);

		// Private token requests are signed with the synchronized clock.
		_webSocketClient = new KucoinWebSocketClient(
			_options.UseSandbox,
			_options.ApiKeyVersion,
			() => (DateTimeOffset.UtcNow + TimestampOffset).ToUnixTimeMilliseconds(),
			serverName);
		_webSocketClient.WebSocketClosedUnexpectedly += HandleKucoinWebSocketClosedUnexpectedly;
	}

	public int ConnectionId { get; }

	public string ServerName { get; set; }

	public bool IsTestMode { get; set; }

	/// <summary>
	/// What the last private-access validation proved; None until then.
	/// </summary>
	public KucoinPrivateCapabilities PrivateCapabilities { get; private set; } = KucoinPrivateCapabilities.None;

	public EventHandler<IResponse> OrderStatusChanged { get; set; }

	public EventHandler<IResponse> PositionChanged { get; set; }

	public EventHandler<IResponse> AccountChanged { get; set; }

	public event EventHandler<MarketDepthUpdatedEventArgs> MarketDepthUpdated;

	/// <summary>
	/// Reaches the spot host and synchronizes the timestamp offset every signed request uses.
	/// </summary>
	public async Task<IResponse> TestConnection(IRequest request)
	{
		await SynchronizeTimestampOffset().ConfigureAwait(false);
		Message = $"KuCoin reached; clock offset {TimestampOffset.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)} ms.";
		return new EmptyResponse();
	}

	/// <summary>
	/// The connection's cancel (Account.CancelOrder) reaches CancelOrderAsync: the gateway or REST
	/// cancel with command-identity proof. The older CancelOrder stays callable on the class.
	/// </summary>
	Task IDataProviderClient.CancelOrder(IRequest request) => CancelOrderAsync(request);

	/// <summary>
	/// Nothing without trading permission for the order's market. Spot orders can be changed in
	/// place (an alter), except stop orders; futures orders only submitted and cancelled. Every
	/// order can be looked up by its clientOid.
	/// </summary>
	public OrderOperationSupport GetOrderOperationSupport(Order order)
	{
		var marketType = GetOrderMarketType(order);
		if (order == null || !PrivateCapabilities.CanTrade(marketType))
			return OrderOperationSupport.None;

		var support = OrderOperationSupport.Submit | OrderOperationSupport.Cancel | OrderOperationSupport.ReconcileByClientOrderId;
		if (marketType == KucoinMarketType.Spot && !IsStopOrder(order))
			support |= OrderOperationSupport.ChangeQuantity | OrderOperationSupport.ChangeLimitPrice;
		return support;
	}

	/// <summary>
	/// One exact lookup by clientOid: the gateway's command record in OAuth mode, otherwise the
	/// order detail on the order's market (futures when the scope is a futures one). An order the
	/// exchange does not know comes back NotFound; a failed lookup Unresolved.
	/// </summary>
	public async Task<ClientOrderReconciliationResult> ReconcileClientOrderAsync(
		ClientOrderReconciliationRequest request,
		CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(request?.ClientOrderId))
			return ClientOrderReconciliationResult.Unresolved("A clientOid is required for KuCoin reconciliation.");

		try
		{
			if (IsGatewayAuthMode)
			{
				if (string.IsNullOrWhiteSpace(request.CommandId))
					return ClientOrderReconciliationResult.Unresolved("The KuCoin gateway reconciles by command id.");

				var command = await GetGatewayTransport().GetCommandAsync(request.CommandId, cancellationToken).ConfigureAwait(false);
				if (command == null || !string.Equals(command.CommandId?.Trim(), request.CommandId.Trim(), StringComparison.Ordinal))
					return ClientOrderReconciliationResult.Unresolved("The KuCoin gateway did not return the command.");

				return new ClientOrderReconciliationResult
				{
					Status = command.Status switch
					{
						KucoinGatewayMutationStatus.Accepted when !string.IsNullOrWhiteSpace(command.ProviderOrderId) => ClientOrderReconciliationStatus.Accepted,
						KucoinGatewayMutationStatus.Rejected => ClientOrderReconciliationStatus.Rejected,
						_ => ClientOrderReconciliationStatus.Unresolved
					},
					ProviderOrderId = command.ProviderOrderId,
					ClientOrderId = command.ClientOid ?? request.ClientOrderId,
					CommandId = command.CommandId,
					OperationKind = request.OperationKind,
					AuthoritativeProofId = command.CommandId,
					Detail = command.Message
				};
			}

			var marketType = KucoinProviderScopes.IsFuturesScope(request.ProviderScopeKey) ? KucoinMarketType.Futures : KucoinMarketType.Spot;
			var lookup = new CreateOrderRequest
			{
				ClientOid = request.ClientOrderId,
				Symbol = request.Symbol,
				Type = marketType,
				OrderType = request.IsStopOrder ? KucoinOrderType.StopMarket : KucoinOrderType.Limit
			};
			var response = await GetSignedJson(GetOrderByClientOidUrl(lookup), marketType, cancellationToken).ConfigureAwait(false);
			var result = ParseClientOrderReconciliation(request.ClientOrderId, response);
			return new ClientOrderReconciliationResult
			{
				Status = result.Status,
				ProviderOrderId = result.ProviderOrderId,
				ClientOrderId = result.ClientOrderId,
				CommandId = request.CommandId,
				OperationKind = request.OperationKind,
				AuthoritativeProofId = result.AuthoritativeProofId,
				FilledQuantity = result.FilledQuantity,
				AverageFillPrice = result.AverageFillPrice,
				ProviderUpdatedAt = result.ProviderUpdatedAt,
				Detail = result.Detail
			};
		}
		catch (KucoinApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
		{
			return new ClientOrderReconciliationResult
			{
				Status = ClientOrderReconciliationStatus.NotFound,
				ClientOrderId = request.ClientOrderId,
				CommandId = request.CommandId,
				OperationKind = request.OperationKind,
				Detail = exception.Message
			};
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			LogController.PrintDebug("[KUCOIN-ORDER] clientOid reconciliation failed for " + request.ClientOrderId + ": " + exception.Message);
			return ClientOrderReconciliationResult.Unresolved(exception.Message);
		}
	}

	/// <summary>
	/// Reads an order detail (an object, or an array where the row with this clientOid counts).
	/// A live order without fills is Accepted, one with fills PartiallyFilled; a detail whose
	/// state cannot be read, or that belongs to another clientOid, is Unresolved.
	/// </summary>
	internal static ClientOrderReconciliationResult ParseClientOrderReconciliation(string clientOid, JObject response)
	{
		var data = response?["data"];
		var row = data as JObject ?? (data as JArray)?.OfType<JObject>()
			.FirstOrDefault(item => string.Equals(item["clientOid"]?.ToString(), clientOid, StringComparison.OrdinalIgnoreCase));
		if (row == null || !string.Equals(row["clientOid"]?.ToString(), clientOid, StringComparison.OrdinalIgnoreCase))
			return ClientOrderReconciliationResult.Unresolved($"KuCoin returned no order for clientOid {clientOid}.");

		var orderId = row["id"]?.ToString() ?? row["orderId"]?.ToString();
		var filled = ToDouble(row["dealSize"] ?? row["filledSize"], 0d);
		var averagePrice = ToDouble(row["avgDealPrice"], 0d);
		if (averagePrice <= 0 && filled > 0)
			averagePrice = ToDouble(row["dealFunds"], 0d) / filled;
		var updatedAt = ToLong(row["lastUpdatedAt"] ?? row["updatedAt"] ?? row["createdAt"]);

		var status = ResolveOrderState(row) switch
		{
			OrderState.Working => filled > 0 ? ClientOrderReconciliationStatus.PartiallyFilled : ClientOrderReconciliationStatus.Accepted,
			OrderState.PartFilled => ClientOrderReconciliationStatus.PartiallyFilled,
			OrderState.Filled => ClientOrderReconciliationStatus.Filled,
			OrderState.Cancelled => ClientOrderReconciliationStatus.Cancelled,
			OrderState.Rejected => ClientOrderReconciliationStatus.Rejected,
			OrderState.Expired => ClientOrderReconciliationStatus.Expired,
			_ => ClientOrderReconciliationStatus.Unresolved
		};

		return new ClientOrderReconciliationResult
		{
			Status = status,
			ProviderOrderId = orderId,
			ClientOrderId = row["clientOid"]?.ToString(),
			AuthoritativeProofId = orderId,
			FilledQuantity = filled,
			AverageFillPrice = averagePrice,
			ProviderUpdatedAt = updatedAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(updatedAt) : null,
			Detail = row["status"]?.ToString()
		};
	}

	/// <summary>
	/// One kline request: spot by interval code in seconds, futures by granularity in
	/// milliseconds. Candles outside [start, end) are dropped; a failed request throws, so a page
	/// is always authoritative.
	/// </summary>
	private async Task<KucoinHistoricalPage> FetchHistoricalChunk(
		KucoinHistoricalDataRequest historicalRequest,
		TimeSpan interval,
		DateTime start,
		DateTime end,
		CancellationToken cancellationToken)
	{
		var url = historicalRequest.MarketType == KucoinMarketType.Futures
			? BuildFuturesCandleUrl(historicalRequest.Symbol, Math.Max(1, historicalRequest.GranularityMinutes), start, end)
			: BuildSpotCandleUrl(historicalRequest.Symbol, historicalRequest.SpotInterval, start, end);
		var json = await GetJson(url, cancellationToken).ConfigureAwait(false);
		var candles = ParseCandles(json, historicalRequest.Symbol, historicalRequest.MarketType, interval, historicalRequest.IsCalendarMonth)
			.Where(candle => candle.Time >= start && candle.Time < end)
			.OrderBy(candle => candle.Time)
			.ToList();
		return new KucoinHistoricalPage(true, candles);
	}

	/// <summary>
	/// The USDT balance of the spot trading account, under the Classic spot account id the
	/// orders carry. Null when it cannot be read.
	/// </summary>
	private async Task<KucoinAccountSummary> TryGetSpotAccountSummary()
	{
		try
		{
			var accountType = await ResolveSpotTradingAccountType().ConfigureAwait(false);
			var response = await GetSignedJson(
					$"{_spotBaseUrl}/api/v1/accounts?currency=USDT&type={accountType}",
					KucoinMarketType.Spot)
				.ConfigureAwait(false);
			var row = (response["data"] as JArray)?.OfType<JObject>()
				.FirstOrDefault(item => string.Equals(item["currency"]?.ToString(), "USDT", StringComparison.OrdinalIgnoreCase));
			if (row == null)
				return null;

			return new KucoinAccountSummary
			{
				AccountId = "Spot-Trade",
				AccountType = "spot",
				Currency = "USDT",
				Balance = ToDouble(row["balance"]),
				AvailableBalance = ToDouble(row["available"])
			};
		}
		catch (Exception exception)
		{
			LogController.PrintDebug("[KUCOIN] Spot account summary unavailable: " + exception.Message);
			return null;
		}
	}

	/// <summary>
	/// One settlement's futures account: equity as the balance, the unrealized PnL, and the
	/// realized PnL of the last 24 hours from the ledger. Null when it cannot be read.
	/// </summary>
	private async Task<KucoinAccountSummary> TryGetFuturesAccountSummary(string settlementCurrency)
	{
		try
		{
			var response = await GetSignedJson(
					$"{_futuresBaseUrl}/api/v1/account-overview?currency={Uri.EscapeDataString(settlementCurrency)}",
					KucoinMarketType.Futures)
				.ConfigureAwait(false);
			if (response["data"] is not JObject data)
				return null;

			return new KucoinAccountSummary
			{
				AccountType = "futures",
				Currency = data["currency"]?.ToString() ?? settlementCurrency,
				Balance = ToDouble(data["accountEquity"]),
				AvailableBalance = ToDouble(data["availableBalance"]),
				Unrealized = ToDouble(data["unrealisedPNL"]),
				Realized = await TryGetFuturesRealizedPnl(settlementCurrency).ConfigureAwait(false)
			};
		}
		catch (Exception exception)
		{
			LogController.PrintDebug($"[KUCOIN] Futures {settlementCurrency} account summary unavailable: " + exception.Message);
			return null;
		}
	}

	/// <summary>
	/// Adds the gateway's fills for this order to its snapshot: the fee, its currency and the
	/// average fill price. Fills of other orders, or with another clientOid, are left out.
	/// </summary>
	private async Task EnrichGatewayOrderSnapshotFromExactFills(JObject snapshot, KucoinGatewayOpenOrder detail, KucoinMarketType marketType)
	{
		var fills = (await GetGatewayTransport().GetFillsAsync(marketType).ConfigureAwait(false) ?? Array.Empty<KucoinGatewayFill>())
			.Where(fill => fill != null
				&& string.Equals(fill.OrderId?.Trim(), detail.OrderId?.Trim(), StringComparison.OrdinalIgnoreCase)
				&& (string.IsNullOrWhiteSpace(detail.ClientOid) || string.IsNullOrWhiteSpace(fill.ClientOid)
					|| string.Equals(fill.ClientOid.Trim(), detail.ClientOid.Trim(), StringComparison.OrdinalIgnoreCase)))
			.ToList();
		var size = fills.Sum(fill => fill.Size);
		if (size <= 0m)
			return;

		snapshot["fee"] = DecimalToDouble(fills.Sum(fill => fill.Fee));
		snapshot["feeCurrency"] = fills.Select(fill => fill.FeeCurrency).FirstOrDefault(currency => !string.IsNullOrWhiteSpace(currency));
		snapshot["avgDealPrice"] = DecimalToDouble(fills.Sum(fill => fill.Price * fill.Size) / size);
	}

	/// <summary>
	/// A remembered order reference is "MARKET|SYMBOL" or "MARKET|SYMBOL|ORDERID" (market SPOT or
	/// FUTURES); its trimmed parts, or null for a plain provider order id.
	/// </summary>
	private static string[] ParseRememberedOrderReferenceToken(string token)
	{
		if (string.IsNullOrWhiteSpace(token) || !token.Contains('|'))
			return null;
		return token.Split('|', StringSplitOptions.TrimEntries);
	}

	/// <summary>
	/// An order for a cancel that came without one: the market as the instrument's type (so
	/// GetOrderMarketType reads it), the provider symbol, and the provider order id. A Spot order
	/// gets the Spot scope; a Futures one gets its settlement scope from the scope check.
	/// </summary>
	private static Order CreateFallbackOrder(string market, string symbol, string orderId)
	{
		var isFutures = IsFuturesMarketText(market);
		return new Order
		{
			RealGuid = orderId,
			Instrument = new Instrument { Symbol = symbol, Type = isFutures ? "FUTURES" : "SPOT" },
			ProviderScopeKey = isFutures ? null : KucoinProviderScopes.Spot
		};
	}

	/// <summary>
	/// Whether a cancel may be sent for this order now: the trading permission and scope checks
	/// every route makes (they also give an older Futures order its settlement scope). The scope
	/// key is the order's; the hold message, when there is one, says why nothing may be sent.
	/// </summary>
	private (string ScopeKey, string HoldMessage) ResolveOrderScopeReadiness(Order order)
	{
		var marketType = GetOrderMarketType(order);
		try
		{
			ValidateOrderScopeAndPermission(new CancelOrderRequest { Order = order }, marketType);
		}
		catch (OrderRoutingException exception)
		{
			return (order.ProviderScopeKey, exception.Message);
		}
		return (order.ProviderScopeKey ?? KucoinProviderScopes.ForMarket(marketType), null);
	}

	/// <summary>
	/// A signed REST cancel by the provider order id alone, on the Spot path (with no order there
	/// is nothing to tell a stop or Futures order by). False, with the reason in Message, when
	/// KuCoin refuses it or it cannot be sent.
	/// </summary>
	private async Task<bool> TryCancelOrderViaSignedFallback(string orderId)
	{
		try
		{
			await DeleteJson(GetCancelOrderUrl(KucoinMarketType.Spot, null, orderId), KucoinMarketType.Spot).ConfigureAwait(false);
			return true;
		}
		catch (Exception exception)
		{
			Message = "KuCoin cancellation rejected by signed fallback: " + exception.Message;
			LogController.PrintDebug("[KUCOIN-ORDER] Signed fallback cancel failed for " + orderId + ": " + exception.Message);
			return false;
		}
	}
}
