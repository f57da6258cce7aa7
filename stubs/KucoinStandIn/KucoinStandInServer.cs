// Stand-in for KuCoin's spot and futures REST hosts, their WebSocket servers and the
// historical-data bucket, written from what KucoinClient, KucoinWebSocketClient and
// KucoinArchiveDataBuilder send and read. Every answer uses KuCoin's {"code":"200000","data":...}
// envelope and is computed from state kept in memory: instruments, trades (candles, tickers and
// matches are made from them), order books, one API key whose signatures and timestamps are
// checked, balances, orders it accepted (limit orders fill when a later trade crosses them), futures
// positions and the archive files it is given. One host serves both markets: their paths differ.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace KucoinStandIn;

/// <summary>
/// Keeps the exchange's state in dictionaries guarded by one lock. The seeding methods fill them,
/// the REST handlers read and change them, and trades, book changes and fills are pushed to
/// WebSocket subscribers only after that lock is released. Signed routes run through Signed, which
/// checks the KC-API headers before the handler gets the parsed body. An instrument has to be added
/// before an order names it, because order creation looks up its contract or symbol by indexer,
/// which throws KeyNotFoundException for an unknown one. StartAsync is the way to get a running
/// instance, and BaseAddress and the token endpoints come from the port it binds.
/// </summary>
public sealed record KucoinSpotSymbol(
    string Symbol,
    string BaseCurrency,
    string QuoteCurrency,
    decimal PriceIncrement,
    decimal BaseIncrement,
    decimal BaseMinSize,
    decimal BaseMaxSize,
    decimal MinFunds,
    bool EnableTrading = true);

public sealed record KucoinFuturesContract(
    string Symbol,
    string BaseCurrency,
    string SettleCurrency,
    decimal TickSize,
    decimal LotSize,
    decimal Multiplier,
    int MaxLeverage,
    decimal MaxOrderQty,
    decimal MaxPrice,
    string Status = "Open");

/// <summary>What the exchange holds for one order, as tests read it back.</summary>
public sealed record KucoinStandInOrder(
    string OrderId,
    string ClientOid,
    bool IsFutures,
    string Symbol,
    string Side,
    string Type,
    decimal Price,
    decimal Size,
    decimal DealSize,
    bool IsActive,
    bool CancelExist,
    bool IsStop);

public sealed class KucoinStandInServer : IAsyncDisposable
{
    private const string Ok = "200000";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly object _sync = new();
    private readonly Dictionary<string, KucoinSpotSymbol> _spot = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, KucoinFuturesContract> _futures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Trade>> _trades = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (List<decimal[]> Bids, List<decimal[]> Asks)> _books = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (decimal Maker, decimal Taker)> _fees = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, decimal> _spotBalances = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, decimal> _spotHolds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, decimal> _futuresBalances = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Position> _positions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _marginModes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<JsonObject> _ledger = new();
    private readonly Dictionary<string, Order> _orders = new();
    private readonly Dictionary<string, byte[]> _archive = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _tokens = new();
    private readonly ConcurrentDictionary<Guid, Session> _sessions = new();
    private long _sequence = 1000;
    private long _nextOrderId = 1;
    private string _apiKey = "";
    private string _apiSecret = "";
    private string _apiPassphrase = "";
    private string _permission = "General";
    private int _apiVersion = 3;
    private WebApplication _app = null!;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>How far the exchange clock runs ahead of this machine's clock.</summary>
    public TimeSpan ClockOffset { get; set; }

    /// <summary>REST candles older than this are not served (the archive has them).</summary>
    public TimeSpan RestCandleWindow { get; set; } = TimeSpan.FromDays(3650);

    private DateTimeOffset Now => DateTimeOffset.UtcNow + ClockOffset;

    public static async Task<KucoinStandInServer> StartAsync(int port = 0)
    {
        var server = new KucoinStandInServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseWebSockets();
        server.Map(app);
        server._app = app;
        await app.StartAsync();

        var address = app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseAddress = new Uri(address);
        return server;
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        foreach (var session in _sessions.Values)
        {
            try
            {
                session.Socket.Abort();
            }
            catch (ObjectDisposedException)
            {
                // The session ended while the server was stopping.
            }
        }
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ---- seeding ----------------------------------------------------------------------------

    public void AddSpotSymbol(KucoinSpotSymbol symbol)
    {
        lock (_sync) _spot[symbol.Symbol] = symbol;
    }

    public void AddFuturesContract(KucoinFuturesContract contract)
    {
        lock (_sync) _futures[contract.Symbol] = contract;
    }

    /// <summary>The key every signed request must carry; permission is KuCoin's comma list.</summary>
    public void SetApiKey(string key, string secret, string passphrase, string permission = "General,Spot,Futures", int apiVersion = 3)
    {
        lock (_sync)
        {
            _apiKey = key;
            _apiSecret = secret;
            _apiPassphrase = passphrase;
            _permission = permission;
            _apiVersion = apiVersion;
        }
    }

    public void SetTradeFee(string symbol, decimal makerFeeRate, decimal takerFeeRate)
    {
        lock (_sync) _fees[symbol] = (makerFeeRate, takerFeeRate);
    }

    public void SetSpotBalance(string currency, decimal balance)
    {
        lock (_sync) _spotBalances[currency] = balance;
    }

    public void SetFuturesBalance(string currency, decimal balance)
    {
        lock (_sync) _futuresBalances[currency] = balance;
    }

    public void SetMarginMode(string symbol, string marginMode)
    {
        lock (_sync) _marginModes[symbol] = marginMode;
    }

    /// <summary>
    /// Records a trade: candles and tickers are made from it, subscribers get the match, candle
    /// and ticker pushes, and resting limit orders it crosses are filled.
    /// </summary>
    public void AddTrade(string symbol, decimal price, decimal size, string side, DateTime timeUtc)
    {
        var trade = new Trade(DateTime.SpecifyKind(timeUtc, DateTimeKind.Utc), price, size, side);
        List<Order> crossed;
        lock (_sync)
        {
            if (!_trades.TryGetValue(symbol, out var list))
                _trades[symbol] = list = new List<Trade>();
            list.Add(trade);
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            // A crossed limit order always fills in full at its own price, whatever the trade's
            // size, and stop orders are never picked, so they never trigger. On KuCoin a trade
            // fills resting orders only up to its size, and a stop order fires once its stop price
            // is reached.
            crossed = _orders.Values.Where(o => o.Active && !o.IsStop && o.Type == "limit"
                    && string.Equals(o.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                    && (o.Side == "buy" ? o.Price >= price : o.Price <= price))
                .ToList();
        }

        PublishTrade(symbol, trade);
        foreach (var order in crossed)
            Fill(order, order.Price, maker: true);
    }

    /// <summary>Replaces the book; levels are (price, size), bids best first, asks best first.</summary>
    public void SetOrderBook(string symbol, IEnumerable<(decimal Price, decimal Size)> bids, IEnumerable<(decimal Price, decimal Size)> asks)
    {
        lock (_sync)
        {
            _books[symbol] = (bids.Select(l => new[] { l.Price, l.Size }).ToList(), asks.Select(l => new[] { l.Price, l.Size }).ToList());
            _sequence++;
        }

        PublishBook(symbol);
    }

    /// <summary>An order that rests on the exchange without having come through the client.</summary>
    public string AddExternalOrder(string symbol, string side, decimal price, decimal size, string? clientOid = null, string marginMode = "CROSS", int leverage = 1)
    {
        lock (_sync)
        {
            var isFutures = _futures.ContainsKey(symbol);
            var order = NewOrder(isFutures, symbol, side, "limit", price, size, clientOid ?? Guid.NewGuid().ToString("N"));
            order.MarginMode = marginMode;
            order.Leverage = leverage;
            order.PositionSide = "BOTH";
            return order.Id;
        }
    }

    /// <summary>A daily archive file: the CSV text is served zipped under the bucket key.</summary>
    public void AddArchiveFile(string key, string csv)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry(Path.GetFileNameWithoutExtension(key) + ".csv");
            using var writer = new StreamWriter(entry.Open());
            writer.Write(csv);
        }

        lock (_sync) _archive[key] = buffer.ToArray();
    }

    public KucoinStandInOrder? GetOrder(string orderId)
    {
        lock (_sync)
            return _orders.TryGetValue(orderId, out var o) ? o.Snapshot() : null;
    }

    public IReadOnlyList<KucoinStandInOrder> GetOrders()
    {
        lock (_sync)
            return _orders.Values.OrderBy(o => o.CreatedAt).Select(o => o.Snapshot()).ToList();
    }

    /// <summary>How many WebSocket sessions are subscribed to the topic.</summary>
    public int SubscriberCount(string topic)
        => _sessions.Values.Count(session => { lock (session.Topics) return session.Topics.Contains(topic); });

    public decimal GetSpotBalance(string currency)
    {
        lock (_sync) return _spotBalances.GetValueOrDefault(currency);
    }

    // ---- routes -----------------------------------------------------------------------------

    private void Map(WebApplication app)
    {
        app.MapGet("/api/v1/timestamp", () => Envelope(JsonValue.Create(Now.ToUnixTimeMilliseconds())));
        app.MapGet("/api/v2/symbols", SpotSymbols);
        app.MapGet("/api/v1/contracts/active", FuturesContracts);
        app.MapGet("/api/v1/market/candles", SpotCandles);
        app.MapGet("/api/v1/kline/query", FuturesCandles);
        app.MapGet("/api/v1/market/orderbook/level2_100", (string symbol) => Envelope(BookJson(symbol, 100, futures: false)));
        app.MapGet("/api/v1/level2/depth100", (string symbol) => Envelope(BookJson(symbol, 100, futures: true)));
        app.MapGet("/api/v1/market/orderbook/level1", (string symbol) => Envelope(TickerJson(symbol, futures: false)));
        app.MapGet("/api/v1/ticker", (string symbol) => Envelope(TickerJson(symbol, futures: true)));
        app.MapPost("/api/v1/bullet-public", () => Envelope(IssueToken(isPrivate: false)));
        app.MapPost("/api/v1/bullet-private", Signed(_ => Envelope(IssueToken(isPrivate: true))));
        app.MapGet("/api/v1/user/api-key", Signed(_ => Envelope(ApiKeyInfo())));
        app.MapGet("/api/v1/trade-fees", Signed(TradeFees));
        // Always reports the account as not high-frequency, whatever the key; KuCoin reports the
        // account's actual state.
        app.MapGet("/api/v1/hf/accounts/opened", Signed(_ => Envelope(JsonValue.Create(false))));
        app.MapGet("/api/v1/accounts", Signed(SpotAccounts));
        app.MapGet("/api/v1/account-overview", Signed(FuturesAccountOverview));
        app.MapGet("/api/v1/positions", Signed(_ => Envelope(PositionsJson())));
        app.MapGet("/api/v2/position/getMarginMode", Signed(MarginMode));
        // Position mode is always 0 (one-way) in this stub, while KuCoin returns the mode set on
        // the account.
        app.MapGet("/api/v2/position/getPositionMode", Signed(_ => Envelope(new JsonObject { ["positionMode"] = 0 })));
        app.MapGet("/api/v1/transaction-history", Signed(Ledger));

        app.MapPost("/api/v1/hf/orders", Signed(ctx => PlaceOrder(ctx, futures: false, stop: false)));
        app.MapPost("/api/v1/stop-order", Signed(ctx => PlaceOrder(ctx, futures: false, stop: true)));
        app.MapPost("/api/v1/orders", Signed(ctx => PlaceOrder(ctx, futures: true, stop: false)));
        app.MapPost("/api/v1/hf/orders/alter", Signed(AlterOrder));
        app.MapDelete("/api/v1/hf/orders/{orderId}", Signed(ctx => CancelOrder(ctx, (string)ctx.Http.Request.RouteValues["orderId"]!, false)));
        app.MapDelete("/api/v1/stop-order/{orderId}", Signed(ctx => CancelOrder(ctx, (string)ctx.Http.Request.RouteValues["orderId"]!, true)));
        app.MapDelete("/api/v1/orders/{orderId}", Signed(ctx => CancelOrder(ctx, (string)ctx.Http.Request.RouteValues["orderId"]!, true)));
        app.MapGet("/api/v1/hf/orders/active/symbols", Signed(_ => Envelope(ActiveSymbols())));
        app.MapGet("/api/v1/hf/orders/active/page", Signed(ctx => Page(ctx, o => !o.IsFutures && !o.IsStop && Eq(o.Symbol, ctx.Query("symbol")), "pageNum")));
        app.MapGet("/api/v1/stop-order", Signed(ctx => Page(ctx, o => !o.IsFutures && o.IsStop, "currentPage")));
        app.MapGet("/api/v1/orders", Signed(ctx => Page(ctx, o => o.IsFutures && !o.IsStop, "currentPage")));
        app.MapGet("/api/v1/stopOrders", Signed(ctx => Page(ctx, o => o.IsFutures && o.IsStop, "currentPage")));
        app.MapGet("/api/v1/hf/orders/client-order/{clientOid}", Signed(ctx => OrderDetail(FindByClientOid((string)ctx.Http.Request.RouteValues["clientOid"]!, false, false))));
        app.MapGet("/api/v1/hf/orders/{orderId}", Signed(ctx => OrderDetail(FindById((string)ctx.Http.Request.RouteValues["orderId"]!))));
        app.MapGet("/api/v1/stop-order/queryOrderByClientOid", Signed(ctx => StopOrdersByClientOid(ctx.Query("clientOid"))));
        app.MapGet("/api/v1/stop-order/{orderId}", Signed(ctx => OrderDetail(FindById((string)ctx.Http.Request.RouteValues["orderId"]!))));
        app.MapGet("/api/v1/orders/byClientOid", Signed(ctx => OrderDetail(FindByClientOid(ctx.Query("clientOid"), true, null))));
        app.MapGet("/api/v1/orders/{orderId}", Signed(ctx => OrderDetail(FindById((string)ctx.Http.Request.RouteValues["orderId"]!))));

        app.Map("/ws", WebSocketEndpoint);
        app.MapGet("/", ArchiveListing);
        app.MapGet("/data/{**path}", (string path) =>
        {
            lock (_sync)
                return _archive.TryGetValue("data/" + path, out var bytes)
                    ? Results.Bytes(bytes, "application/zip")
                    : Results.NotFound();
        });
    }

    private static IResult Envelope(JsonNode? data)
        => Results.Text(new JsonObject { ["code"] = Ok, ["data"] = data }.ToJsonString(), "application/json");

    private static IResult Error(int status, string code, string message)
        => Results.Text(new JsonObject { ["code"] = code, ["msg"] = message }.ToJsonString(), "application/json", Encoding.UTF8, status);

    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string S(decimal value) => (value / 1.000000000000000000000000000000000m).ToString(Inv);

    // ---- signing ----------------------------------------------------------------------------

    private sealed record SignedContext(HttpContext Http, JsonObject? Body)
    {
        public string? Query(string name) => Http.Request.Query.TryGetValue(name, out var v) ? v.ToString() : null;
    }

    /// <summary>
    /// Checks KuCoin's KC-API headers: the key, the timestamp against this server's clock (5 s),
    /// the passphrase signed with the secret and the signature over timestamp, method, the
    /// unescaped path and query, and the body.
    /// </summary>
    private Func<HttpContext, Task<IResult>> Signed(Func<SignedContext, IResult> handler)
        => async http =>
        {
            var body = await new StreamReader(http.Request.Body).ReadToEndAsync();
            var headers = http.Request.Headers;
            string key, secret, passphrase;
            lock (_sync) (key, secret, passphrase) = (_apiKey, _apiSecret, _apiPassphrase);
            if (string.IsNullOrEmpty(key) || headers["KC-API-KEY"] != key)
                return Error(401, "400003", "KC-API-KEY not exists");
            if (!long.TryParse(headers["KC-API-TIMESTAMP"], out var timestamp)
                || Math.Abs(Now.ToUnixTimeMilliseconds() - timestamp) > 5000)
                return Error(401, "400002", "KC-API-TIMESTAMP Invalid -- Time differs from server time by more than 5 seconds");
            // The passphrase is always expected HMAC-signed with the secret, whatever apiVersion
            // was set, and KC-API-KEY-VERSION is never read; KuCoin takes a plain passphrase from
            // version 1 keys.
            if (headers["KC-API-PASSPHRASE"] != Hmac(passphrase, secret))
                return Error(401, "400004", "Invalid KC-API-PASSPHRASE");
            var target = Uri.UnescapeDataString(http.Features.Get<IHttpRequestFeature>()!.RawTarget);
            if (headers["KC-API-SIGN"] != Hmac(timestamp.ToString(Inv) + http.Request.Method.ToUpperInvariant() + target + body, secret))
                return Error(401, "400005", "Invalid KC-API-SIGN");

            JsonObject? json = null;
            if (!string.IsNullOrWhiteSpace(body))
                json = JsonNode.Parse(body) as JsonObject;
            return handler(new SignedContext(http, json));
        };

    private static string Hmac(string data, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    private JsonObject ApiKeyInfo()
    {
        lock (_sync)
            return new JsonObject
            {
                ["uid"] = 1,
                ["apiKey"] = _apiKey,
                ["apiVersion"] = _apiVersion,
                ["permission"] = _permission,
                ["siteType"] = "global",
                ["isMaster"] = true,
                ["createdAt"] = Now.ToUnixTimeMilliseconds()
            };
    }

    // ---- market data ------------------------------------------------------------------------

    private IResult SpotSymbols()
    {
        lock (_sync)
            return Envelope(new JsonArray(_spot.Values.Select(s => (JsonNode)new JsonObject
            {
                ["symbol"] = s.Symbol,
                ["name"] = s.Symbol,
                ["baseCurrency"] = s.BaseCurrency,
                ["quoteCurrency"] = s.QuoteCurrency,
                ["market"] = s.QuoteCurrency,
                ["baseMinSize"] = S(s.BaseMinSize),
                ["baseMaxSize"] = S(s.BaseMaxSize),
                ["baseIncrement"] = S(s.BaseIncrement),
                ["quoteIncrement"] = S(s.PriceIncrement),
                ["priceIncrement"] = S(s.PriceIncrement),
                ["minFunds"] = S(s.MinFunds),
                ["enableTrading"] = s.EnableTrading
            }).ToArray()));
    }

    private IResult FuturesContracts()
    {
        lock (_sync)
            return Envelope(new JsonArray(_futures.Values.Select(c => (JsonNode)new JsonObject
            {
                ["symbol"] = c.Symbol,
                ["rootSymbol"] = c.SettleCurrency,
                ["type"] = "FFWCSX",
                ["baseCurrency"] = c.BaseCurrency,
                ["quoteCurrency"] = c.SettleCurrency,
                ["settleCurrency"] = c.SettleCurrency,
                ["status"] = c.Status,
                ["underlyingSymbol"] = "." + c.BaseCurrency + c.SettleCurrency,
                ["tickSize"] = (double)c.TickSize,
                ["lotSize"] = (double)c.LotSize,
                ["multiplier"] = (double)c.Multiplier,
                ["maxLeverage"] = c.MaxLeverage,
                ["maxOrderQty"] = (double)c.MaxOrderQty,
                ["marketMaxOrderQty"] = (double)c.MaxOrderQty,
                ["maxPrice"] = (double)c.MaxPrice,
                ["initialMargin"] = 1.0 / c.MaxLeverage,
                ["maintainMargin"] = 0.5 / c.MaxLeverage,
                ["markPrice"] = (double)LastPrice(c.Symbol)
            }).ToArray()));
    }

    /// <summary>The month klines' length as the client asks them (futures granularity 43200); they run in calendar months (Floor).</summary>
    private static readonly TimeSpan Month = TimeSpan.FromMinutes(43200);

    private static readonly Dictionary<string, TimeSpan> SpotCandleTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["1min"] = TimeSpan.FromMinutes(1), ["3min"] = TimeSpan.FromMinutes(3), ["5min"] = TimeSpan.FromMinutes(5),
        ["15min"] = TimeSpan.FromMinutes(15), ["30min"] = TimeSpan.FromMinutes(30), ["1hour"] = TimeSpan.FromHours(1),
        ["2hour"] = TimeSpan.FromHours(2), ["4hour"] = TimeSpan.FromHours(4), ["6hour"] = TimeSpan.FromHours(6),
        ["8hour"] = TimeSpan.FromHours(8), ["12hour"] = TimeSpan.FromHours(12), ["1day"] = TimeSpan.FromDays(1),
        ["1week"] = TimeSpan.FromDays(7), ["1month"] = Month
    };

    /// <summary>Rows [time s, open, close, high, low, volume, turnover] as strings, newest first, at most 1500.</summary>
    private IResult SpotCandles(string type, string symbol, long startAt, long endAt)
    {
        if (!SpotCandleTypes.TryGetValue(type, out var interval))
            return Error(400, "400100", "Unsupported candle type " + type);
        var candles = Candles(symbol, interval, DateTimeOffset.FromUnixTimeSeconds(startAt).UtcDateTime, DateTimeOffset.FromUnixTimeSeconds(endAt).UtcDateTime)
            .OrderByDescending(c => c.Open).Take(1500);
        return Envelope(new JsonArray(candles.Select(c => (JsonNode)new JsonArray(
            new DateTimeOffset(c.Open).ToUnixTimeSeconds().ToString(Inv), S(c.O), S(c.C), S(c.H), S(c.L), S(c.V), S(c.Turnover))).ToArray()));
    }

    /// <summary>Rows [time ms, open, high, low, close, volume, turnover] as numbers, oldest first, at most 500.</summary>
    private IResult FuturesCandles(string symbol, int granularity, long from, long to)
    {
        // Any granularity in minutes is accepted and bucketed; KuCoin accepts only its fixed list
        // of granularities.
        var candles = Candles(symbol, TimeSpan.FromMinutes(granularity), DateTimeOffset.FromUnixTimeMilliseconds(from).UtcDateTime, DateTimeOffset.FromUnixTimeMilliseconds(to).UtcDateTime)
            .OrderBy(c => c.Open).Take(500);
        return Envelope(new JsonArray(candles.Select(c => (JsonNode)new JsonArray(
            new DateTimeOffset(c.Open).ToUnixTimeMilliseconds(), (double)c.O, (double)c.H, (double)c.L, (double)c.C, (double)c.V, (double)c.Turnover)).ToArray()));
    }

    private sealed record CandleRow(DateTime Open, decimal O, decimal H, decimal L, decimal C, decimal V, decimal Turnover);

    private List<CandleRow> Candles(string symbol, TimeSpan interval, DateTime start, DateTime end)
    {
        var windowStart = Now.UtcDateTime - RestCandleWindow;
        lock (_sync)
        {
            if (!_trades.TryGetValue(symbol, out var trades))
                return new List<CandleRow>();
            return trades
                .Where(t => t.Time >= windowStart)
                .GroupBy(t => Floor(t.Time, interval))
                .Where(g => g.Key >= start && g.Key < end)
                .Select(g => ToCandle(g.Key, g.ToList()))
                .ToList();
        }
    }

    private static CandleRow ToCandle(DateTime open, List<Trade> trades)
        => new(open, trades[0].Price, trades.Max(t => t.Price), trades.Min(t => t.Price), trades[^1].Price,
            trades.Sum(t => t.Size), trades.Sum(t => t.Size * t.Price));

    private static DateTime Floor(DateTime time, TimeSpan interval)
        => interval == Month ? new(time.Year, time.Month, 1, 0, 0, 0, DateTimeKind.Utc) : new(time.Ticks - time.Ticks % interval.Ticks, DateTimeKind.Utc);

    private decimal LastPrice(string symbol)
    {
        lock (_sync)
            return _trades.TryGetValue(symbol, out var trades) && trades.Count > 0 ? trades[^1].Price : 0m;
    }

    private JsonObject BookJson(string symbol, int depth, bool futures)
    {
        lock (_sync)
        {
            _books.TryGetValue(symbol, out var book);
            var json = new JsonObject
            {
                ["symbol"] = symbol,
                ["sequence"] = _sequence.ToString(Inv),
                ["bids"] = Levels(book.Bids, depth, futures),
                ["asks"] = Levels(book.Asks, depth, futures)
            };
            if (futures) json["ts"] = Now.ToUnixTimeMilliseconds() * 1_000_000;
            else json["time"] = Now.ToUnixTimeMilliseconds();
            return json;
        }
    }

    private static JsonArray Levels(List<decimal[]>? levels, int depth, bool numeric)
        => new((levels ?? new List<decimal[]>()).Take(depth)
            .Select(l => (JsonNode)(numeric ? new JsonArray((double)l[0], (double)l[1]) : new JsonArray(S(l[0]), S(l[1])))).ToArray());

    private JsonObject TickerJson(string symbol, bool futures)
    {
        lock (_sync)
        {
            _books.TryGetValue(symbol, out var book);
            var bid = book.Bids?.FirstOrDefault() ?? new[] { 0m, 0m };
            var ask = book.Asks?.FirstOrDefault() ?? new[] { 0m, 0m };
            var last = _trades.TryGetValue(symbol, out var trades) && trades.Count > 0 ? trades[^1] : null;
            return futures
                ? new JsonObject
                {
                    ["symbol"] = symbol, ["sequence"] = _sequence, ["price"] = S(last?.Price ?? 0m), ["size"] = (double)(last?.Size ?? 0m),
                    ["bestBidPrice"] = S(bid[0]), ["bestBidSize"] = (double)bid[1], ["bestAskPrice"] = S(ask[0]), ["bestAskSize"] = (double)ask[1],
                    ["ts"] = Now.ToUnixTimeMilliseconds() * 1_000_000
                }
                : new JsonObject
                {
                    ["sequence"] = _sequence.ToString(Inv), ["price"] = S(last?.Price ?? 0m), ["size"] = S(last?.Size ?? 0m),
                    ["bestBid"] = S(bid[0]), ["bestBidSize"] = S(bid[1]), ["bestAsk"] = S(ask[0]), ["bestAskSize"] = S(ask[1]),
                    ["time"] = Now.ToUnixTimeMilliseconds()
                };
        }
    }

    // ---- accounts ---------------------------------------------------------------------------

    private IResult TradeFees(SignedContext ctx)
    {
        (decimal Maker, decimal Taker) Fee(string symbol) => _fees.TryGetValue(symbol, out var fee) ? fee : (0.001m, 0.001m);
        JsonObject Row(string symbol) { var f = Fee(symbol); return new JsonObject { ["symbol"] = symbol, ["makerFeeRate"] = S(f.Maker), ["takerFeeRate"] = S(f.Taker) }; }
        lock (_sync)
        {
            if (ctx.Query("symbols") is { } symbols)
                return Envelope(new JsonArray(symbols.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(_spot.ContainsKey).Select(s => (JsonNode)Row(s)).ToArray()));
            var symbol = ctx.Query("symbol") ?? "";
            return _futures.ContainsKey(symbol) ? Envelope(Row(symbol)) : Error(400, "100001", "Contract " + symbol + " does not exist");
        }
    }

    private IResult SpotAccounts(SignedContext ctx)
    {
        var currency = ctx.Query("currency");
        lock (_sync)
            return Envelope(new JsonArray(_spotBalances
                .Where(b => currency == null || Eq(b.Key, currency))
                .Select(b =>
                {
                    var hold = _spotHolds.GetValueOrDefault(b.Key);
                    return (JsonNode)new JsonObject
                    {
                        ["id"] = "trade-" + b.Key.ToLowerInvariant(), ["currency"] = b.Key, ["type"] = ctx.Query("type") ?? "trade",
                        ["balance"] = S(b.Value), ["available"] = S(b.Value - hold), ["holds"] = S(hold)
                    };
                }).ToArray()));
    }

    private IResult FuturesAccountOverview(SignedContext ctx)
    {
        var currency = ctx.Query("currency") ?? "XBT";
        lock (_sync) return Envelope(AccountOverview(currency));
    }

    private JsonObject AccountOverview(string currency)
    {
        var positions = _positions.Values.Where(p => p.Qty != 0 && Eq(_futures[p.Symbol].SettleCurrency, currency)).ToList();
        var unrealised = positions.Sum(Unrealised);
        var margin = positions.Sum(p => Math.Abs(p.Qty) * p.AvgEntry * _futures[p.Symbol].Multiplier / Math.Max(1, p.Leverage));
        var balance = _futuresBalances.GetValueOrDefault(currency);
        // orderMargin and frozenFunds are always 0, so availableBalance subtracts only position
        // margin, where KuCoin also subtracts the margin held by open orders.
        return new JsonObject
        {
            ["accountEquity"] = (double)(balance + unrealised), ["unrealisedPNL"] = (double)unrealised, ["marginBalance"] = (double)balance,
            ["positionMargin"] = (double)margin, ["orderMargin"] = 0, ["frozenFunds"] = 0,
            ["availableBalance"] = (double)(balance - margin), ["currency"] = currency
        };
    }

    private decimal Unrealised(Position p)
    {
        var mark = LastPrice(p.Symbol);
        return mark <= 0 ? 0 : (mark - p.AvgEntry) * p.Qty * _futures[p.Symbol].Multiplier;
    }

    private JsonArray PositionsJson()
    {
        lock (_sync)
            return new JsonArray(_positions.Values.Where(p => p.Qty != 0).Select(p =>
            {
                var contract = _futures[p.Symbol];
                var mark = LastPrice(p.Symbol) is var last && last > 0 ? last : p.AvgEntry;
                var value = Math.Abs(p.Qty) * p.AvgEntry * contract.Multiplier;
                // Uses leverage alone: a long at 100 with leverage 10 gets 90. KuCoin also allows
                // for maintenance margin, which puts its liquidation price nearer the entry.
                var liquidation = p.Qty > 0 ? p.AvgEntry * (1 - 1m / p.Leverage) : p.AvgEntry * (1 + 1m / p.Leverage);
                return (JsonNode)new JsonObject
                {
                    ["id"] = "pos-" + p.Symbol, ["symbol"] = p.Symbol, ["marginMode"] = p.MarginMode, ["crossMode"] = p.MarginMode == "CROSS",
                    ["positionSide"] = "BOTH", ["currentQty"] = (double)p.Qty, ["avgEntryPrice"] = (double)p.AvgEntry, ["markPrice"] = (double)mark,
                    ["realLeverage"] = p.Leverage, ["leverage"] = p.Leverage, ["posInit"] = (double)(value / p.Leverage), ["posMargin"] = (double)(value / p.Leverage),
                    ["posMaint"] = (double)(value * 0.5m / contract.MaxLeverage), ["liquidationPrice"] = (double)liquidation,
                    ["unrealisedPnl"] = (double)Unrealised(p), ["settleCurrency"] = contract.SettleCurrency, ["isOpen"] = true
                };
            }).ToArray());
    }

    private IResult MarginMode(SignedContext ctx)
    {
        var symbol = ctx.Query("symbol") ?? "";
        lock (_sync)
            return _futures.ContainsKey(symbol)
                ? Envelope(new JsonObject { ["symbol"] = symbol, ["marginMode"] = _marginModes.GetValueOrDefault(symbol, "CROSS") })
                : Error(400, "100001", "Contract " + symbol + " does not exist");
    }

    private IResult Ledger(SignedContext ctx)
    {
        var currency = ctx.Query("currency");
        var start = long.TryParse(ctx.Query("startAt"), out var s) ? s : 0;
        var end = long.TryParse(ctx.Query("endAt"), out var e) ? e : long.MaxValue;
        var max = int.TryParse(ctx.Query("maxCount"), out var m) ? m : 50;
        long? offset = long.TryParse(ctx.Query("offset"), out var o) ? o : null;
        lock (_sync)
        {
            var rows = _ledger.Where(r => (currency == null || Eq((string?)r["currency"], currency))
                    && (long)r["time"]! >= start && (long)r["time"]! <= end
                    && (offset == null || (long)r["offset"]! < offset))
                .OrderByDescending(r => (long)r["offset"]!).ToList();
            return Envelope(new JsonObject
            {
                ["hasMore"] = rows.Count > max,
                ["dataList"] = new JsonArray(rows.Take(max).Select(r => r.DeepClone()).ToArray())
            });
        }
    }

    // ---- orders -----------------------------------------------------------------------------

    private sealed class Order
    {
        public required string Id;
        public required string ClientOid;
        public required bool IsFutures;
        public required string Symbol;
        public required string Side;
        public required string Type;
        public decimal Price;
        public decimal Size;
        public decimal DealSize;
        public decimal DealFunds;
        public decimal Fee;
        public bool Active = true;
        public bool CancelExist;
        public bool IsStop;
        public string? Stop;
        public decimal StopPrice;
        public string? StopPriceType;
        public string? TimeInForce;
        public string? Remark;
        public int Leverage = 1;
        public string? MarginMode;
        public string? PositionSide;
        public bool ReduceOnly;
        public long CreatedAt;
        public string FeeCurrency = "";

        public KucoinStandInOrder Snapshot()
            => new(Id, ClientOid, IsFutures, Symbol, Side, Type, Price, Size, DealSize, Active, CancelExist, IsStop);
    }

    private sealed class Position
    {
        public required string Symbol;
        public decimal Qty;
        public decimal AvgEntry;
        public int Leverage = 1;
        public string MarginMode = "CROSS";
    }

    private Order NewOrder(bool isFutures, string symbol, string side, string type, decimal price, decimal size, string clientOid)
    {
        var order = new Order
        {
            Id = (isFutures ? "f" : "s") + (_nextOrderId++).ToString("D12", Inv),
            ClientOid = clientOid, IsFutures = isFutures, Symbol = symbol, Side = side, Type = type, Price = price, Size = size,
            CreatedAt = Now.ToUnixTimeMilliseconds(),
            FeeCurrency = isFutures ? _futures[symbol].SettleCurrency : _spot[symbol].QuoteCurrency
        };
        _orders[order.Id] = order;
        return order;
    }

    private static decimal Num(JsonObject? body, string name)
    {
        var node = body?[name];
        if (node is null) return 0m;
        var text = node.ToString();
        return decimal.TryParse(text, NumberStyles.Float, Inv, out var value) ? value : 0m;
    }

    private static string? Str(JsonObject? body, string name) => body?[name]?.ToString();

    private static bool OnIncrement(decimal value, decimal increment) => increment <= 0 || value % increment == 0;

    private IResult PlaceOrder(SignedContext ctx, bool futures, bool stop)
    {
        var body = ctx.Body;
        var symbol = Str(body, "symbol") ?? "";
        var side = Str(body, "side")?.ToLowerInvariant();
        var type = Str(body, "type")?.ToLowerInvariant() ?? "limit";
        var clientOid = Str(body, "clientOid");
        var price = Num(body, "price");
        var size = Num(body, "size");
        Order order;
        lock (_sync)
        {
            if (string.IsNullOrWhiteSpace(clientOid))
                return Error(400, "400100", "clientOid is required");
            if (side is not ("buy" or "sell"))
                return Error(400, "400100", "side is invalid");
            if (_orders.Values.Any(o => o.ClientOid == clientOid && o.IsFutures == futures))
                return Error(400, "400100", "The clientOid already exists");
            if (type == "limit" && price <= 0)
                return Error(400, "400100", "price is required for limit orders");
            if (futures)
            {
                if (!_futures.TryGetValue(symbol, out var contract))
                    return Error(400, "100001", "Contract " + symbol + " does not exist");
                if (size <= 0 || !OnIncrement(size, contract.LotSize) || size > contract.MaxOrderQty)
                    return Error(400, "100001", "Order size " + S(size) + " is not a valid number of contracts");
                if (price > 0 && !OnIncrement(price, contract.TickSize))
                    return Error(400, "100001", "Price must be a multiple of " + S(contract.TickSize));
                var leverage = (int)Num(body, "leverage");
                if (leverage < 1 || leverage > contract.MaxLeverage)
                    return Error(400, "100001", "Leverage " + leverage + " is invalid");
                var marginMode = Str(body, "marginMode") ?? _marginModes.GetValueOrDefault(symbol, "CROSS");
                if (_positions.TryGetValue(symbol, out var open) && open.Qty != 0 && !Eq(open.MarginMode, marginMode))
                    return Error(400, "330005", "The order's margin mode does not match the position's");
                var reduceOnly = bool.TryParse(Str(body, "reduceOnly"), out var r) && r;
                if (reduceOnly && (open is null || open.Qty == 0 || (side == "buy") == (open.Qty > 0)))
                    return Error(400, "300009", "No open position to close");
                order = NewOrder(true, symbol, side, type, price, size, clientOid);
                order.Leverage = leverage;
                order.MarginMode = marginMode.ToUpperInvariant();
                order.PositionSide = Str(body, "positionSide") ?? "BOTH";
                order.ReduceOnly = reduceOnly;
            }
            else
            {
                if (!_spot.TryGetValue(symbol, out var spot) || !spot.EnableTrading)
                    return Error(400, "400100", "Symbol " + symbol + " is not available for trading");
                // Only size is read, so a spot market order sized by funds fails here with size 0;
                // KuCoin accepts either size or funds for market orders.
                if (size <= 0 || !OnIncrement(size, spot.BaseIncrement) || size < spot.BaseMinSize || size > spot.BaseMaxSize)
                    return Error(400, "400100", "Order size increment invalid.");
                if (price > 0 && !OnIncrement(price, spot.PriceIncrement))
                    return Error(400, "400100", "Order price increment invalid.");
                var reference = price > 0 ? price : MarketPrice(symbol, side);
                if (reference * size < spot.MinFunds)
                    return Error(400, "400100", "Order funds is below the minimum " + S(spot.MinFunds));
                var (holdCurrency, holdAmount) = side == "buy" ? (spot.QuoteCurrency, reference * size) : (spot.BaseCurrency, size);
                if (_spotBalances.GetValueOrDefault(holdCurrency) - _spotHolds.GetValueOrDefault(holdCurrency) < holdAmount)
                    return Error(400, "200004", "Balance insufficient!");
                order = NewOrder(false, symbol, side, type, price, size, clientOid);
                _spotHolds[holdCurrency] = _spotHolds.GetValueOrDefault(holdCurrency) + holdAmount;
            }

            order.IsStop = stop || !string.IsNullOrWhiteSpace(Str(body, "stop"));
            order.Stop = Str(body, "stop");
            order.StopPrice = Num(body, "stopPrice");
            order.StopPriceType = Str(body, "stopPriceType");
            // timeInForce is stored but never applied. An IOC or FOK limit order rests until a
            // trade crosses it or it is canceled, while KuCoin cancels whatever does not fill at
            // once.
            order.TimeInForce = Str(body, "timeInForce") ?? "GTC";
            order.Remark = Str(body, "remark");
        }

        PushOrder(order, "open");
        // The whole size fills at the best level's price (or the last trade's price if the book is
        // empty), and the book itself is never consumed. On KuCoin a market order walks down the
        // book level by level and takes its liquidity.
        if (order.Type == "market" && !order.IsStop)
            Fill(order, MarketPrice(order.Symbol, order.Side), maker: false);
        return Envelope(new JsonObject { ["orderId"] = order.Id, ["clientOid"] = order.ClientOid });
    }

    private decimal MarketPrice(string symbol, string side)
    {
        lock (_sync)
        {
            if (_books.TryGetValue(symbol, out var book))
            {
                var level = side == "buy" ? book.Asks.FirstOrDefault() : book.Bids.FirstOrDefault();
                if (level != null) return level[0];
            }
            return LastPrice(symbol);
        }
    }

    /// <summary>Fills what remains of an order at one price and settles balances or the position.</summary>
    private void Fill(Order order, decimal price, bool maker)
    {
        JsonObject? balance = null;
        lock (_sync)
        {
            if (!order.Active || price <= 0) return;
            var size = order.Size - order.DealSize;
            var feeRate = _fees.TryGetValue(order.Symbol, out var fee) ? (maker ? fee.Maker : fee.Taker) : 0.001m;
            order.DealSize = order.Size;
            order.Active = false;
            if (order.IsFutures)
            {
                var contract = _futures[order.Symbol];
                var tradeFee = size * price * contract.Multiplier * feeRate;
                order.DealFunds += size * price * contract.Multiplier;
                order.Fee += tradeFee;
                ApplyFuturesFill(order, contract, order.Side == "buy" ? size : -size, price, tradeFee);
                balance = AccountOverview(contract.SettleCurrency);
            }
            else
            {
                var spot = _spot[order.Symbol];
                var funds = size * price;
                var tradeFee = funds * feeRate;
                order.DealFunds += funds;
                order.Fee += tradeFee;
                if (order.Side == "buy")
                {
                    var held = (order.Price > 0 ? order.Price : price) * size;
                    _spotHolds[spot.QuoteCurrency] = Math.Max(0, _spotHolds.GetValueOrDefault(spot.QuoteCurrency) - held);
                    _spotBalances[spot.QuoteCurrency] = _spotBalances.GetValueOrDefault(spot.QuoteCurrency) - funds - tradeFee;
                    _spotBalances[spot.BaseCurrency] = _spotBalances.GetValueOrDefault(spot.BaseCurrency) + size;
                }
                else
                {
                    _spotHolds[spot.BaseCurrency] = Math.Max(0, _spotHolds.GetValueOrDefault(spot.BaseCurrency) - size);
                    _spotBalances[spot.BaseCurrency] = _spotBalances.GetValueOrDefault(spot.BaseCurrency) - size;
                    _spotBalances[spot.QuoteCurrency] = _spotBalances.GetValueOrDefault(spot.QuoteCurrency) + funds - tradeFee;
                }

                balance = new JsonObject { ["currency"] = spot.QuoteCurrency, ["total"] = S(_spotBalances[spot.QuoteCurrency]), ["relationEvent"] = "trade.setted", ["time"] = Now.ToUnixTimeMilliseconds().ToString(Inv) };
            }
        }

        PushOrder(order, "filled", price, order.Size);
        if (order.IsFutures)
        {
            PublishPrivate("/contractAccount/wallet", "walletBalance.change", balance!);
            PublishPrivate("/contract/positionAll", "position.change", new JsonObject { ["symbol"] = order.Symbol });
        }
        else
        {
            PublishPrivate("/account/balance", "account.balance", balance!);
        }
    }

    private void ApplyFuturesFill(Order order, KucoinFuturesContract contract, decimal delta, decimal price, decimal fee)
    {
        if (!_positions.TryGetValue(order.Symbol, out var position))
            _positions[order.Symbol] = position = new Position { Symbol = order.Symbol };
        if (position.Qty == 0)
        {
            position.Leverage = order.Leverage;
            position.MarginMode = order.MarginMode ?? "CROSS";
        }

        var realised = 0m;
        if (position.Qty == 0 || Math.Sign(position.Qty) == Math.Sign(delta))
        {
            position.AvgEntry = (position.AvgEntry * Math.Abs(position.Qty) + price * Math.Abs(delta)) / (Math.Abs(position.Qty) + Math.Abs(delta));
            position.Qty += delta;
        }
        else
        {
            var closed = Math.Min(Math.Abs(position.Qty), Math.Abs(delta));
            realised = (price - position.AvgEntry) * closed * Math.Sign(position.Qty) * contract.Multiplier;
            var remaining = position.Qty + delta;
            if (remaining != 0 && Math.Sign(remaining) != Math.Sign(position.Qty))
                position.AvgEntry = price;
            position.Qty = remaining;
            if (position.Qty == 0)
                position.AvgEntry = 0;
        }

        _futuresBalances[contract.SettleCurrency] = _futuresBalances.GetValueOrDefault(contract.SettleCurrency) + realised - fee;
        _marginModes[order.Symbol] = position.MarginMode;
        if (realised != 0)
        {
            _ledger.Add(new JsonObject
            {
                ["time"] = Now.ToUnixTimeMilliseconds(), ["type"] = "RealisedPNL", ["amount"] = (double)realised, ["fee"] = (double)fee,
                ["accountEquity"] = (double)_futuresBalances[contract.SettleCurrency], ["status"] = "Completed",
                ["remark"] = order.Symbol, ["offset"] = (long)(_ledger.Count + 1), ["currency"] = contract.SettleCurrency
            });
        }
    }

    private IResult AlterOrder(SignedContext ctx)
    {
        var body = ctx.Body;
        Order? old;
        Order replacement;
        lock (_sync)
        {
            old = Str(body, "orderId") is { } id ? FindById(id) : FindByClientOid(Str(body, "clientOid"), false, false);
            if (old == null || old.IsFutures || !old.Active || !Eq(old.Symbol, Str(body, "symbol")))
                return Error(400, "400100", "The order does not exist or cannot be modified");
            var spot = _spot[old.Symbol];
            var newPrice = body?["newPrice"] is null ? old.Price : Num(body, "newPrice");
            var newSize = body?["newSize"] is null ? old.Size : Num(body, "newSize");
            if (newSize <= 0 || !OnIncrement(newSize, spot.BaseIncrement) || newPrice <= 0 || !OnIncrement(newPrice, spot.PriceIncrement))
                return Error(400, "400100", "Order size or price increment invalid.");
            ReleaseHold(old);
            old.Active = false;
            old.CancelExist = true;
            replacement = NewOrder(false, old.Symbol, old.Side, old.Type, newPrice, newSize, old.ClientOid);
            replacement.TimeInForce = old.TimeInForce;
            replacement.Remark = old.Remark;
            var (holdCurrency, holdAmount) = old.Side == "buy" ? (spot.QuoteCurrency, newPrice * newSize) : (spot.BaseCurrency, newSize);
            _spotHolds[holdCurrency] = _spotHolds.GetValueOrDefault(holdCurrency) + holdAmount;
        }

        PushOrder(old, "canceled");
        PushOrder(replacement, "open");
        return Envelope(new JsonObject { ["newOrderId"] = replacement.Id, ["clientOid"] = replacement.ClientOid });
    }

    private void ReleaseHold(Order order)
    {
        if (order.IsFutures) return;
        var spot = _spot[order.Symbol];
        var remaining = order.Size - order.DealSize;
        var (currency, amount) = order.Side == "buy" ? (spot.QuoteCurrency, remaining * order.Price) : (spot.BaseCurrency, remaining);
        _spotHolds[currency] = Math.Max(0, _spotHolds.GetValueOrDefault(currency) - amount);
    }

    private IResult CancelOrder(SignedContext ctx, string orderId, bool listIds)
    {
        Order? order;
        lock (_sync)
        {
            order = FindById(orderId);
            if (order == null)
                return Error(400, "100004", "The order does not exist");
            if (!order.Active)
                return Error(400, "100004", "Order has been filled or canceled, and cannot be canceled");
            ReleaseHold(order);
            order.Active = false;
            order.CancelExist = true;
        }

        PushOrder(order, "canceled");
        return Envelope(listIds
            ? new JsonObject { ["cancelledOrderIds"] = new JsonArray(order.Id) }
            : new JsonObject { ["orderId"] = order.Id });
    }

    private Order? FindById(string? orderId)
    {
        lock (_sync) return orderId != null && _orders.TryGetValue(orderId, out var o) ? o : null;
    }

    /// <summary>The newest order with that clientOid, so an altered order's replacement wins.</summary>
    private Order? FindByClientOid(string? clientOid, bool futures, bool? stop)
    {
        lock (_sync)
            return _orders.Values.Where(o => o.ClientOid == clientOid && o.IsFutures == futures && (stop == null || o.IsStop == stop))
                .OrderByDescending(o => o.CreatedAt).ThenByDescending(o => o.Id, StringComparer.Ordinal).FirstOrDefault();
    }

    private IResult OrderDetail(Order? order)
        => order == null ? Error(404, "400100", "order not exist.") : Envelope(OrderJson(order));

    private IResult StopOrdersByClientOid(string? clientOid)
    {
        lock (_sync)
            return Envelope(new JsonArray(_orders.Values.Where(o => !o.IsFutures && o.IsStop && o.ClientOid == clientOid)
                .Select(o => (JsonNode)OrderJson(o)).ToArray()));
    }

    private JsonObject OrderJson(Order o)
    {
        var remaining = o.Active ? o.Size - o.DealSize : 0m;
        var json = new JsonObject
        {
            ["id"] = o.Id, ["orderId"] = o.Id, ["clientOid"] = o.ClientOid, ["symbol"] = o.Symbol, ["side"] = o.Side, ["type"] = o.Type,
            ["price"] = S(o.Price), ["size"] = S(o.Size), ["dealSize"] = S(o.DealSize), ["dealFunds"] = S(o.DealFunds), ["fee"] = S(o.Fee),
            ["feeCurrency"] = o.FeeCurrency, ["timeInForce"] = o.TimeInForce, ["remark"] = o.Remark, ["cancelExist"] = o.CancelExist,
            ["createdAt"] = o.CreatedAt, ["remainSize"] = S(remaining), ["cancelledSize"] = S(o.CancelExist ? o.Size - o.DealSize : 0m),
            ["active"] = o.Active, ["isActive"] = o.Active, ["inOrderBook"] = o.Active
        };
        if (o.IsStop)
        {
            json["stop"] = o.Stop;
            json["stopPrice"] = S(o.StopPrice);
            json["stopPriceType"] = o.StopPriceType;
        }
        if (o.IsFutures)
        {
            json["status"] = o.Active ? "open" : "done";
            json["filledSize"] = S(o.DealSize);
            json["avgDealPrice"] = o.DealSize > 0 ? S(o.DealFunds / o.DealSize / _futures[o.Symbol].Multiplier) : "0";
            json["leverage"] = o.Leverage.ToString(Inv);
            json["marginMode"] = o.MarginMode;
            json["positionSide"] = o.PositionSide;
            json["reduceOnly"] = o.ReduceOnly;
            json["settleCurrency"] = _futures[o.Symbol].SettleCurrency;
        }
        return json;
    }

    private JsonObject ActiveSymbols()
    {
        lock (_sync)
            return new JsonObject
            {
                ["symbols"] = new JsonArray(_orders.Values.Where(o => o.Active && !o.IsFutures && !o.IsStop)
                    .Select(o => o.Symbol).Distinct(StringComparer.OrdinalIgnoreCase).Select(s => (JsonNode)s).ToArray())
            };
    }

    private IResult Page(SignedContext ctx, Func<Order, bool> filter, string pageName)
    {
        var page = int.TryParse(ctx.Query(pageName), out var p) && p > 0 ? p : 1;
        var pageSize = int.TryParse(ctx.Query("pageSize"), out var ps) && ps > 0 ? ps : 50;
        lock (_sync)
        {
            var rows = _orders.Values.Where(o => o.Active && filter(o)).OrderBy(o => o.CreatedAt).ToList();
            var totalPages = (rows.Count + pageSize - 1) / pageSize;
            return Envelope(new JsonObject
            {
                ["currentPage"] = page, ["pageSize"] = pageSize, ["totalNum"] = rows.Count, ["totalPage"] = totalPages,
                ["items"] = new JsonArray(rows.Skip((page - 1) * pageSize).Take(pageSize).Select(o => (JsonNode)OrderJson(o)).ToArray())
            });
        }
    }

    // ---- WebSocket --------------------------------------------------------------------------

    private sealed class Session
    {
        public required WebSocket Socket;
        public required bool IsPrivate;
        public readonly HashSet<string> Topics = new(StringComparer.Ordinal);
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }

    private JsonObject IssueToken(bool isPrivate)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Tokens stay valid for as long as this server runs, unlike KuCoin's connect tokens, which
        // expire.
        lock (_sync) _tokens[token] = isPrivate;
        var endpoint = new UriBuilder(BaseAddress) { Scheme = "ws", Path = "/ws" }.Uri.ToString();
        return new JsonObject
        {
            ["token"] = token,
            ["instanceServers"] = new JsonArray(new JsonObject
            {
                ["endpoint"] = endpoint, ["encrypt"] = false, ["protocol"] = "websocket", ["pingInterval"] = 18000, ["pingTimeout"] = 10000
            })
        };
    }

    private async Task WebSocketEndpoint(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = 400;
            return;
        }

        bool isPrivate;
        bool known;
        lock (_sync) known = _tokens.TryGetValue(http.Request.Query["token"].ToString(), out isPrivate);
        var socket = await http.WebSockets.AcceptWebSocketAsync();
        var session = new Session { Socket = socket, IsPrivate = isPrivate };
        var connectId = http.Request.Query["connectId"].ToString();
        if (!known)
        {
            await Send(session, new JsonObject { ["id"] = connectId, ["type"] = "error", ["code"] = 401, ["data"] = "token is invalid" });
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "token is invalid", CancellationToken.None);
            return;
        }

        var id = Guid.NewGuid();
        _sessions[id] = session;
        try
        {
            await Send(session, new JsonObject { ["id"] = connectId, ["type"] = "welcome" });
            var buffer = new byte[16384];
            // No ping deadline is enforced. A session lasts until the client closes it, a receive
            // fails or disposal aborts it, while KuCoin drops connections that stop pinging within
            // pingTimeout.
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, http.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (JsonNode.Parse(message.ToArray()) is JsonObject request)
                    await Handle(session, request);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            _sessions.TryRemove(id, out _);
        }
    }

    private async Task Handle(Session session, JsonObject request)
    {
        var id = (string?)request["id"];
        var topic = (string?)request["topic"] ?? "";
        switch ((string?)request["type"])
        {
            case "ping":
                await Send(session, new JsonObject { ["id"] = id, ["type"] = "pong" });
                break;
            case "subscribe":
                if (IsPrivateTopic(topic) && !session.IsPrivate)
                {
                    await Send(session, new JsonObject { ["id"] = id, ["type"] = "error", ["code"] = 401, ["data"] = "private topic needs a private token" });
                    break;
                }
                lock (session.Topics) session.Topics.Add(topic);
                if ((bool?)request["response"] == true)
                    await Send(session, new JsonObject { ["id"] = id, ["type"] = "ack" });
                await SendInitial(session, topic);
                break;
            case "unsubscribe":
                lock (session.Topics) session.Topics.Remove(topic);
                if ((bool?)request["response"] == true)
                    await Send(session, new JsonObject { ["id"] = id, ["type"] = "ack" });
                break;
        }
    }

    private static bool IsPrivateTopic(string topic)
        => topic.StartsWith("/spotMarket/tradeOrders", StringComparison.Ordinal) || topic.StartsWith("/spotMarket/advancedOrders", StringComparison.Ordinal)
           || topic.StartsWith("/account/", StringComparison.Ordinal) || topic.StartsWith("/contractMarket/tradeOrders", StringComparison.Ordinal)
           || topic.StartsWith("/contractMarket/advancedOrders", StringComparison.Ordinal) || topic.StartsWith("/contractAccount/", StringComparison.Ordinal)
           || topic.StartsWith("/contract/position", StringComparison.Ordinal) || topic.StartsWith("/contract/marginMode", StringComparison.Ordinal)
           || topic.StartsWith("/contract/crossLeverage", StringComparison.Ordinal);

    /// <summary>A depth subscription starts with the current book, a mark-price one with the last price.</summary>
    private async Task SendInitial(Session session, string topic)
    {
        var separator = topic.IndexOf(':');
        if (separator < 0) return;
        var symbol = topic[(separator + 1)..];
        if (topic.Contains("level2Depth", StringComparison.Ordinal))
            await Send(session, Message(topic, "level2", DepthPush(symbol, topic)));
        else if (topic.StartsWith("/contract/instrument:", StringComparison.Ordinal) && LastPrice(symbol) is var last && last > 0)
            await Send(session, Message(topic, "mark.index.price", MarkPush(last)));
    }

    private static JsonObject Message(string topic, string subject, JsonNode data)
        => new() { ["type"] = "message", ["topic"] = topic, ["subject"] = subject, ["data"] = data };

    private JsonObject DepthPush(string symbol, string topic)
    {
        var depth = topic.Contains("level2Depth50", StringComparison.Ordinal) ? 50 : 5;
        var futures = topic.StartsWith("/contractMarket/", StringComparison.Ordinal);
        var book = BookJson(symbol, depth, futures);
        return new JsonObject
        {
            ["bids"] = book["bids"]!.DeepClone(), ["asks"] = book["asks"]!.DeepClone(), ["sequence"] = book["sequence"]!.DeepClone(),
            ["timestamp"] = Now.ToUnixTimeMilliseconds(), ["ts"] = Now.ToUnixTimeMilliseconds()
        };
    }

    private JsonObject MarkPush(decimal price)
        => new() { ["granularity"] = 1000, ["indexPrice"] = (double)price, ["markPrice"] = (double)price, ["timestamp"] = Now.ToUnixTimeMilliseconds() };

    private static async Task Send(Session session, JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await session.SendLock.WaitAsync();
        try
        {
            if (session.Socket.State == WebSocketState.Open)
                await session.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            session.SendLock.Release();
        }
    }

    private void Publish(Func<string, bool> matches, Func<string, JsonObject?> build, bool privateOnly = false)
    {
        foreach (var session in _sessions.Values)
        {
            if (privateOnly && !session.IsPrivate) continue;
            string[] topics;
            lock (session.Topics) topics = session.Topics.Where(matches).ToArray();
            foreach (var topic in topics)
                if (build(topic) is { } message)
                    Send(session, message).GetAwaiter().GetResult();
        }
    }

    private void PublishTrade(string symbol, Trade trade)
    {
        bool futures;
        lock (_sync) futures = _futures.ContainsKey(symbol);
        var nanos = new DateTimeOffset(trade.Time).ToUnixTimeMilliseconds() * 1_000_000;
        long sequence;
        lock (_sync) sequence = ++_sequence;
        var match = futures
            ? new JsonObject { ["symbol"] = symbol, ["sequence"] = sequence, ["side"] = trade.Side, ["size"] = (double)trade.Size, ["price"] = S(trade.Price), ["tradeId"] = sequence.ToString(Inv), ["ts"] = nanos }
            : new JsonObject { ["symbol"] = symbol, ["sequence"] = sequence.ToString(Inv), ["type"] = "match", ["side"] = trade.Side, ["size"] = S(trade.Size), ["price"] = S(trade.Price), ["tradeId"] = sequence.ToString(Inv), ["time"] = nanos.ToString(Inv) };
        var matchTopic = (futures ? "/contractMarket/execution:" : "/market/match:") + symbol;
        Publish(t => t == matchTopic, t => Message(t, futures ? "match" : "trade.l3match", match));

        var candlePrefix = (futures ? "/contractMarket/limitCandle:" : "/market/candles:") + symbol + "_";
        Publish(t => t.StartsWith(candlePrefix, StringComparison.Ordinal), t =>
        {
            var type = t[candlePrefix.Length..];
            if (!SpotCandleTypes.TryGetValue(type, out var interval)) return null;
            var open = Floor(trade.Time, interval);
            var candle = Candles(symbol, interval, open, open + interval).FirstOrDefault();
            if (candle == null) return null;
            return Message(t, futures ? "candle.stick" : "trade.candles.update", new JsonObject
            {
                ["symbol"] = symbol,
                ["candles"] = new JsonArray(new DateTimeOffset(open).ToUnixTimeSeconds().ToString(Inv), S(candle.O), S(candle.C), S(candle.H), S(candle.L), S(candle.V), S(candle.Turnover)),
                ["time"] = nanos
            });
        });

        var tickerTopic = (futures ? "/contractMarket/tickerV2:" : "/market/ticker:") + symbol;
        Publish(t => t == tickerTopic, t => Message(t, futures ? "tickerV2" : "trade.ticker", TickerJson(symbol, futures)));
        var instrumentTopic = "/contract/instrument:" + symbol;
        Publish(t => t == instrumentTopic, t => Message(t, "mark.index.price", MarkPush(trade.Price)));
    }

    private void PublishBook(string symbol)
    {
        Publish(t => t.Contains("level2Depth", StringComparison.Ordinal) && t.EndsWith(":" + symbol, StringComparison.Ordinal),
            t => Message(t, "level2", DepthPush(symbol, t)));
        bool futures;
        lock (_sync) futures = _futures.ContainsKey(symbol);
        var tickerTopic = (futures ? "/contractMarket/tickerV2:" : "/market/ticker:") + symbol;
        Publish(t => t == tickerTopic, t => Message(t, futures ? "tickerV2" : "trade.ticker", TickerJson(symbol, futures)));
    }

    private void PublishPrivate(string topic, string subject, JsonObject data)
        => Publish(t => t == topic, t => Message(t, subject, data.DeepClone()), privateOnly: true);

    /// <summary>Order change pushes in the shape of tradeOrdersV2 (spot) and tradeOrders (futures).</summary>
    private void PushOrder(Order order, string changeType, decimal matchPrice = 0, decimal matchSize = 0)
    {
        JsonObject data;
        lock (_sync)
        {
            var remaining = order.Active ? order.Size - order.DealSize : 0m;
            data = new JsonObject
            {
                ["symbol"] = order.Symbol, ["orderType"] = order.Type, ["side"] = order.Side, ["orderId"] = order.Id,
                ["type"] = changeType, ["orderTime"] = order.CreatedAt * 1_000_000, ["size"] = S(order.Size), ["filledSize"] = S(order.DealSize),
                ["price"] = S(order.Price), ["clientOid"] = order.ClientOid, ["remainSize"] = S(remaining),
                ["status"] = order.Active ? (order.DealSize > 0 ? "match" : "open") : "done", ["ts"] = Now.ToUnixTimeMilliseconds() * 1_000_000
            };
            if (changeType == "canceled") data["canceledSize"] = S(order.Size - order.DealSize);
            if (matchSize > 0)
            {
                data["matchPrice"] = S(matchPrice);
                data["matchSize"] = S(matchSize);
            }
            if (order.IsFutures)
            {
                data["marginMode"] = order.MarginMode;
                data["positionSide"] = order.PositionSide;
            }
        }

        PublishPrivate(order.IsFutures ? "/contractMarket/tradeOrders" : "/spotMarket/tradeOrdersV2", "orderChange", data);
    }

    // ---- archive ----------------------------------------------------------------------------

    /// <summary>
    /// S3 ListBucketResult over the files it was given: list-type=2 pages with continuation
    /// tokens, otherwise with markers; a delimiter folds keys into CommonPrefixes.
    /// </summary>
    private IResult ArchiveListing(HttpContext http)
    {
        var query = http.Request.Query;
        var prefix = query["prefix"].ToString();
        var delimiter = query["delimiter"].ToString();
        var maxKeys = int.TryParse(query["max-keys"], out var max) && max > 0 ? max : 1000;
        var listType2 = query["list-type"] == "2";
        var after = listType2 ? query["continuation-token"].ToString() : query["marker"].ToString();

        List<string> entries;
        Dictionary<string, int> sizes;
        lock (_sync)
        {
            sizes = _archive.ToDictionary(f => f.Key, f => f.Value.Length, StringComparer.Ordinal);
            entries = _archive.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
                .Select(k => string.IsNullOrEmpty(delimiter) || k.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal) < 0
                    ? k
                    : k[..(k.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal) + delimiter.Length)])
                .Distinct().OrderBy(k => k, StringComparer.Ordinal)
                .Where(k => string.IsNullOrEmpty(after) || string.CompareOrdinal(k, after) > 0)
                .ToList();
        }

        var page = entries.Take(maxKeys).ToList();
        var truncated = entries.Count > page.Count;
        XNamespace ns = "http://s3.amazonaws.com/doc/2006-03-01/";
        // KeyCount is never written, although S3 includes it in list-type=2 responses.
        var root = new XElement(ns + "ListBucketResult",
            new XElement(ns + "Name", "kucoin-public-data"),
            new XElement(ns + "Prefix", prefix),
            new XElement(ns + "MaxKeys", maxKeys),
            new XElement(ns + "IsTruncated", truncated ? "true" : "false"));
        if (truncated)
            root.Add(listType2
                ? new XElement(ns + "NextContinuationToken", page[^1])
                : new XElement(ns + "NextMarker", page[^1]));
        foreach (var entry in page)
        {
            if (!string.IsNullOrEmpty(delimiter) && entry.EndsWith(delimiter, StringComparison.Ordinal) && !sizes.ContainsKey(entry))
                root.Add(new XElement(ns + "CommonPrefixes", new XElement(ns + "Prefix", entry)));
            else
                root.Add(new XElement(ns + "Contents", new XElement(ns + "Key", entry), new XElement(ns + "Size", sizes[entry])));
        }

        return Results.Text(new XDeclaration("1.0", "UTF-8", null) + "\n" + root, "application/xml");
    }

    private sealed record Trade(DateTime Time, decimal Price, decimal Size, string Side);
}
