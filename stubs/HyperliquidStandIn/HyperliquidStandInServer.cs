// Stand-in for Hyperliquid's API server (POST /info, POST /exchange, the /ws socket), a premium L4
// book socket (/l4) and the hyperliquid-archive S3 bucket, written from what the GalteVan client and
// the HyperLiquid.Net stand-in send, with the bodies Hyperliquid's public API docs give. It keeps
// markets, one order book per market (orders it was given and orders it accepted, matched by price
// then time), trades, users' balances, positions, fills, leverage, agents and builder-fee approvals,
// and archive files, and answers from that state:
//  - candles are made from the trades it holds, the l2 book from the resting orders;
//  - an order that crosses the book fills against it (taker fee 0.045 %, maker 0.015 %, plus the
//    order's builder fee), the rest rests (Gtc) or is cancelled (Ioc, FrontendMarket); trigger
//    orders rest until cancelled (they are never fired);
//  - signatures of L1 actions are accepted as given: the signer is not recovered, so an action is
//    the account's named by its vaultAddress, else the account whose agent was approved last; with
//    no agent approved it is refused as Hyperliquid refuses an unknown signer. The user-signed
//    approveAgent and approveBuilderFee are the account's whose main wallet signed them: the signer
//    is recovered from the EIP-712 signature (Nethereum.Signer.EIP712);
//  - Bridge2 (POST /bridge2, what the chain hands on): native USDC sent to the Bridge2 address is
//    credited to the sender's perpetuals account;
//  - the archive is requester-pays: a request without an AWS signature is refused with 403.
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Xml.Linq;
using K4os.Compression.LZ4;
using K4os.Compression.LZ4.Streams;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nethereum.Signer.EIP712;

namespace HyperliquidStandIn;

public sealed class HyperliquidStandInServer : IAsyncDisposable
{
    /// <summary>The owner of the resting orders added with AddRestingOrder when none is named.</summary>
    public const string MakerAddress = "0x00000000000000000000000000000000000000aa";

    /// <summary>Hyperliquid's Bridge2 on Arbitrum and the native USDC it takes.</summary>
    public const string Bridge2Address = "0x2df1c51e09aecf9cacb7bc98cb1742757f163df7";
    public const string UsdcAddress = "0xaf88d065e77c8cc2239327c5edb3a432268e5831";

    private const int SpotAssetOffset = 10000;
    /// <summary>
    /// One flat taker rate and one flat maker rate apply to every market, perpetual or spot, and to
    /// every account. Hyperliquid's fees instead fall by the account's volume tier.
    /// </summary>
    private const decimal TakerFeeRate = 0.00045m;
    private const decimal MakerFeeRate = 0.00015m;

    private sealed class Market
    {
        public string Name = "";
        public int Asset;
        public bool IsSpot;
        public int SizeDecimals;
        public int MaxLeverage;
        public bool OnlyIsolated;
        public bool IsDelisted;
        public decimal MarkPrice;
        public decimal FundingRate;
        public string BaseToken = "";
        public int BaseTokenIndex;
    }

    private sealed class RestingOrder
    {
        public long Oid;
        public string User = "";
        public Market Market = null!;
        public bool IsBuy;
        public decimal Price;
        public decimal Size;
        public decimal OriginalSize;
        public string? Cloid;
        public long Timestamp;
        public bool ReduceOnly;
        public bool IsTrigger;
        public bool IsMarketTrigger;
        public decimal TriggerPrice;
        public string Tif = "Gtc";
    }

    private sealed record Trade(string Coin, bool BuyerAggressor, decimal Price, decimal Size, long Time, long Tid, string Buyer, string Seller);

    private sealed class Position
    {
        public decimal Size;
        public decimal EntryPrice;
    }

    private sealed class UserState
    {
        public decimal PerpBalance;
        public readonly Dictionary<string, decimal> SpotBalances = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Position> Positions = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, (int Leverage, bool IsCross)> Leverage = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<JsonObject> Fills = new();
        public readonly Dictionary<string, long> BuilderFees = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(string Name, string Address, long? ValidUntil)> Agents = new();
        public readonly HashSet<long> Nonces = new();
    }

    private sealed class SocketClient
    {
        public WebSocket Socket = null!;
        public readonly Channel<byte[]> Outbox = Channel.CreateUnbounded<byte[]>();
        public readonly HashSet<string> Subscriptions = new();
    }

    private readonly object _sync = new();
    private readonly List<Market> _markets = new();
    private readonly List<RestingOrder> _orders = new();
    private readonly List<Trade> _trades = new();
    private readonly Dictionary<string, UserState> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<JsonObject> _actions = new();
    private readonly Dictionary<string, int> _refusals = new();
    private readonly Dictionary<string, string> _sent = new();
    private readonly Dictionary<string, byte[]> _archive = new(StringComparer.Ordinal);
    private readonly List<SocketClient> _sockets = new();
    private readonly List<SocketClient> _l4Sockets = new();
    private string? _lastAgentUser;
    private long _nextOid = 1000;
    private long _nextTid = 1;
    private WebApplication _app = null!;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>The actions /exchange accepted or refused, as sent, in order.</summary>
    public IReadOnlyList<JsonObject> ExchangeActions
    {
        get { lock (_sync) return _actions.Select(x => (JsonObject)x.DeepClone()).ToList(); }
    }

    public static async Task<HyperliquidStandInServer> StartAsync(int port = 0)
    {
        var server = new HyperliquidStandInServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        server._app = builder.Build();
        server._app.UseWebSockets();
        server.Map(server._app);
        await server._app.StartAsync();

        var address = server._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseAddress = new Uri(address);
        return server;
    }

    /// <summary>Lists a perpetual; its asset id is its place in the list.</summary>
    public void AddPerp(string name, int sizeDecimals, int maxLeverage, decimal markPrice, bool onlyIsolated = false, bool isDelisted = false, decimal fundingRate = 0.0000125m)
    {
        lock (_sync)
        {
            _markets.Add(new Market
            {
                Name = name, Asset = _markets.Count(x => !x.IsSpot), SizeDecimals = sizeDecimals, MaxLeverage = maxLeverage,
                OnlyIsolated = onlyIsolated, IsDelisted = isDelisted, MarkPrice = markPrice, FundingRate = fundingRate
            });
        }
    }

    /// <summary>Lists a spot market of a token against USDC, named "TOKEN/USDC" unless named ("@107").</summary>
    public void AddSpot(string baseToken, int sizeDecimals, decimal markPrice, string? name = null)
    {
        lock (_sync)
        {
            var index = _markets.Count(x => x.IsSpot);
            _markets.Add(new Market
            {
                Name = name ?? baseToken + "/USDC", Asset = SpotAssetOffset + index, IsSpot = true, SizeDecimals = sizeDecimals,
                MaxLeverage = 1, MarkPrice = markPrice, BaseToken = baseToken, BaseTokenIndex = index + 1
            });
        }
    }

    /// <summary>Rests an order in the book; returns its oid.</summary>
    public long AddRestingOrder(string coin, bool isBuy, decimal price, decimal size, string? user = null)
    {
        lock (_sync)
        {
            var order = new RestingOrder
            {
                Oid = _nextOid++, User = Normalize(user ?? MakerAddress), Market = MarketOf(coin) ?? throw new ArgumentException("Unknown coin " + coin),
                IsBuy = isBuy, Price = price, Size = size, OriginalSize = size, Timestamp = Now()
            };
            _orders.Add(order);
            PushBook(order.Market);
            return order.Oid;
        }
    }

    /// <summary>A trade between two other traders at the given time (UTC): it makes candles and moves the mark price.</summary>
    public void AddTrade(string coin, bool buyerAggressor, decimal price, decimal size, DateTime timeUtc)
    {
        lock (_sync)
        {
            var market = MarketOf(coin) ?? throw new ArgumentException("Unknown coin " + coin);
            RecordTrade(market, buyerAggressor, price, size, new DateTimeOffset(DateTime.SpecifyKind(timeUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds(), MakerAddress, MakerAddress);
        }
    }

    /// <summary>Adds USDC to the user's perpetuals account.</summary>
    public void Deposit(string user, decimal usdc)
    {
        lock (_sync)
        {
            User(user).PerpBalance += usdc;
            PushAccount(Normalize(user));
        }
    }

    public void SetSpotBalance(string user, string coin, decimal total)
    {
        lock (_sync)
        {
            User(user).SpotBalances[coin] = total;
            PushAccount(Normalize(user));
        }
    }

    /// <summary>Records an API (agent) wallet the user approved; later actions are this user's.</summary>
    public void ApproveAgent(string user, string agentAddress, string name, DateTime? validUntilUtc = null)
    {
        lock (_sync)
        {
            User(user).Agents.Add((name, Normalize(agentAddress), validUntilUtc.HasValue ? new DateTimeOffset(validUntilUtc.Value).ToUnixTimeMilliseconds() : null));
            _lastAgentUser = Normalize(user);
        }
    }

    /// <summary>The most the user lets the builder charge, in tenths of a basis point (100 is 0.1 %).</summary>
    public void ApproveBuilderFee(string user, string builder, long tenthsOfBasisPoint)
    {
        lock (_sync) User(user).BuilderFees[Normalize(builder)] = tenthsOfBasisPoint;
    }

    /// <summary>The leverage the user set for the coin, if any.</summary>
    public (int Leverage, bool IsCross)? LeverageOf(string user, string coin)
    {
        lock (_sync) return User(user).Leverage.TryGetValue(coin, out var value) ? value : null;
    }

    /// <summary>
    /// The next `times` /info requests of the type are answered as the exchange answers over its
    /// rate limit: 429 with Retry-After: 1.
    /// </summary>
    public void RefuseInfo(string type, int times)
    {
        lock (_sync) _refusals[type] = times;
    }

    /// <summary>Stores an hour of l2Book snapshots (one JSON per line) as the archive's LZ4 frame under the key.</summary>
    public void AddArchiveFile(string key, IEnumerable<string> lines)
    {
        using var output = new MemoryStream();
        // Independent blocks: the archive's readers decode each block on its own.
        using (var encoder = LZ4Stream.Encode(output, new LZ4EncoderSettings { ChainBlocks = false, CompressionLevel = LZ4Level.L00_FAST }, leaveOpen: true))
        {
            var bytes = Encoding.UTF8.GetBytes(string.Concat(lines.Select(x => x + "\n")));
            encoder.Write(bytes, 0, bytes.Length);
        }

        lock (_sync) _archive[key.TrimStart('/')] = output.ToArray();
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        List<SocketClient> sockets;
        lock (_sync) sockets = _sockets.Concat(_l4Sockets).ToList();
        foreach (var socket in sockets)
        {
            socket.Socket.Abort();
        }

        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/info", async (HttpRequest request) =>
        {
            var body = await ReadBody(request);
            lock (_sync)
            {
                var type = (string?)body?["type"] ?? "";
                if (_refusals.GetValueOrDefault(type) > 0)
                {
                    _refusals[type]--;
                    request.HttpContext.Response.Headers.RetryAfter = "1";
                    return Results.Text("Too many requests", statusCode: 429);
                }

                var answer = Info(body);
                return answer.Found
                    ? Results.Text(answer.Data?.ToJsonString() ?? "null", "application/json")
                    : Results.Text("Failed to deserialize the JSON body into the target type", statusCode: 422);
            }
        });

        app.MapPost("/exchange", async (HttpRequest request) =>
        {
            var body = await ReadBody(request);
            lock (_sync)
            {
                return Results.Text(Exchange(body).ToJsonString(), "application/json");
            }
        });

        app.MapPost("/bridge2", async (HttpRequest request) =>
        {
            var body = await ReadBody(request);
            if (!string.Equals((string?)body?["destination"], Bridge2Address, StringComparison.OrdinalIgnoreCase)
                || !string.Equals((string?)body?["token"], UsdcAddress, StringComparison.OrdinalIgnoreCase))
            {
                return Results.Text("Not a USDC transfer to Bridge2.", statusCode: 400);
            }

            // Any amount is credited here, zero included. Hyperliquid credits nothing for a
            // Bridge2 deposit under 5 USDC.
            Deposit((string)body!["user"]!, decimal.Parse((string)body["usdc"]!, CultureInfo.InvariantCulture));
            return Results.Ok();
        });

        app.Map("/ws", (HttpContext context) => RunSocketAsync(context, _sockets, HandleSocketMessage));
        app.Map("/l4", (HttpContext context) => RunSocketAsync(context, _l4Sockets, HandleL4Message));

        app.MapGet("/", (HttpRequest request) =>
        {
            if (RefuseAnonymous(request) is { } refused) return refused;
            var prefix = (string?)request.Query["prefix"] ?? "";
            var maxKeys = int.TryParse(request.Query["max-keys"], out var max) ? max : 1000;
            XNamespace ns = "http://s3.amazonaws.com/doc/2006-03-01/";
            List<string> keys;
            // A max-keys above 1000 is honoured here, and the listing is never truncated, with no
            // continuation token. Delimiter and start-after are ignored. S3 returns at most 1000
            // keys per page and sets IsTruncated when more remain.
            lock (_sync) keys = _archive.Keys.Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(x => x, StringComparer.Ordinal).Take(maxKeys).ToList();
            var xml = new XElement(ns + "ListBucketResult",
                new XElement(ns + "Name", "hyperliquid-archive"),
                new XElement(ns + "Prefix", prefix),
                new XElement(ns + "KeyCount", keys.Count),
                new XElement(ns + "MaxKeys", maxKeys),
                new XElement(ns + "IsTruncated", "false"),
                keys.Select(key => new XElement(ns + "Contents", new XElement(ns + "Key", key), new XElement(ns + "Size", _archive[key].Length))));
            return Results.Text(xml.ToString(), "application/xml");
        });

        app.MapMethods("/{**key}", new[] { "GET", "HEAD" }, (HttpRequest request, string key) =>
        {
            if (RefuseAnonymous(request) is { } refused) return refused;
            byte[]? file;
            lock (_sync) file = _archive.GetValueOrDefault(Uri.UnescapeDataString(key));
            if (file == null) return Results.Text("<Error><Code>NoSuchKey</Code></Error>", "application/xml", statusCode: 404);
            if (HttpMethods.IsHead(request.Method))
            {
                request.HttpContext.Response.ContentLength = file.Length;
                return Results.Ok();
            }

            // The Range header is ignored and the whole object is always sent. S3 answers a ranged
            // GET with 206 and only the requested bytes.
            return Results.Bytes(file, "application/octet-stream");
        });
    }

    private static IResult? RefuseAnonymous(HttpRequest request)
    {
        // Only the prefix of the Authorization header and the payer header are looked at; the
        // signature itself is not verified. S3 checks it and refuses a wrong one with 403
        // SignatureDoesNotMatch.
        var signed = request.Headers.Authorization.ToString().StartsWith("AWS4-HMAC-SHA256 Credential=", StringComparison.Ordinal);
        var payer = string.Equals(request.Headers["x-amz-request-payer"], "requester", StringComparison.OrdinalIgnoreCase);
        return signed && payer ? null : Results.Text("<Error><Code>AccessDenied</Code><Message>Access Denied</Message></Error>", "application/xml", statusCode: 403);
    }

    // ---- /info ----

    private (bool Found, JsonNode? Data) Info(JsonObject? body)
    {
        var type = (string?)body?["type"];
        var user = Normalize((string?)body?["user"] ?? "");
        switch (type)
        {
            case "meta":
                return (true, PerpMeta());
            case "spotMeta":
                return (true, SpotMeta());
            case "metaAndAssetCtxs":
                return (true, new JsonArray(PerpMeta(), new JsonArray(Perps().Select(PerpContext).ToArray<JsonNode?>())));
            case "spotMetaAndAssetCtxs":
                return (true, new JsonArray(SpotMeta(), new JsonArray(_markets.Where(x => x.IsSpot).Select(SpotContext).ToArray<JsonNode?>())));
            case "candleSnapshot":
                return (true, CandleSnapshot(body?["req"] as JsonObject));
            case "l2Book":
                var market = MarketOf((string?)body?["coin"] ?? "");
                return (true, market == null ? null : Book(market));
            case "clearinghouseState":
                return (true, ClearinghouseState(user));
            case "spotClearinghouseState":
                return (true, SpotClearinghouseState(user));
            case "frontendOpenOrders":
            case "openOrders":
                // Both request types get the frontend fields here (orderType, the trigger fields,
                // tif). Hyperliquid's plain openOrders answers with the basic order fields only.
                return (true, new JsonArray(_orders.Where(x => x.User == user).OrderBy(x => x.Timestamp).Select(OrderJson).ToArray<JsonNode?>()));
            case "extraAgents":
                return (true, new JsonArray(User(user).Agents.Select(x => (JsonNode?)new JsonObject { ["name"] = x.Name, ["address"] = x.Address, ["validUntil"] = x.ValidUntil }).ToArray()));
            case "maxBuilderFee":
                return (true, User(user).BuilderFees.GetValueOrDefault(Normalize((string?)body?["builder"] ?? "")));
            default:
                return (false, null);
        }
    }

    private IEnumerable<Market> Perps() => _markets.Where(x => !x.IsSpot);

    private JsonObject PerpMeta()
    {
        return new JsonObject
        {
            ["universe"] = new JsonArray(Perps().Select(x => (JsonNode?)new JsonObject
            {
                ["name"] = x.Name, ["szDecimals"] = x.SizeDecimals, ["maxLeverage"] = x.MaxLeverage,
                ["onlyIsolated"] = x.OnlyIsolated, ["isDelisted"] = x.IsDelisted
            }).ToArray())
        };
    }

    private JsonObject SpotMeta()
    {
        var spots = _markets.Where(x => x.IsSpot).ToList();
        var tokens = new JsonArray(new JsonObject { ["name"] = "USDC", ["szDecimals"] = 8, ["index"] = 0 });
        foreach (var spot in spots)
        {
            tokens.Add(new JsonObject { ["name"] = spot.BaseToken, ["szDecimals"] = spot.SizeDecimals, ["index"] = spot.BaseTokenIndex });
        }

        return new JsonObject
        {
            ["universe"] = new JsonArray(spots.Select(x => (JsonNode?)new JsonObject
            {
                ["name"] = x.Name, ["tokens"] = new JsonArray(x.BaseTokenIndex, 0), ["index"] = x.Asset - SpotAssetOffset
            }).ToArray()),
            ["tokens"] = tokens
        };
    }

    /// <summary>Day figures from the trades of the last 24 hours; mid from the book; open interest from the users' long positions.</summary>
    private JsonObject PerpContext(Market market)
    {
        var context = SpotContext(market);
        context.Remove("coin");
        context["oraclePx"] = Text(market.MarkPrice);
        // The funding rate is only reported; nothing here ever charges or pays funding on
        // positions. Hyperliquid settles funding on open positions every hour.
        context["funding"] = Text(market.FundingRate);
        context["openInterest"] = Text(_users.Values.Sum(x => x.Positions.TryGetValue(market.Name, out var p) && p.Size > 0 ? p.Size : 0));
        return context;
    }

    private JsonObject SpotContext(Market market)
    {
        var dayStart = Now() - 86_400_000;
        var dayTrades = _trades.Where(x => x.Coin == market.Name && x.Time >= dayStart).ToList();
        var before = _trades.LastOrDefault(x => x.Coin == market.Name && x.Time < dayStart);
        var (bid, ask) = BestPrices(market);
        return new JsonObject
        {
            ["coin"] = market.Name,
            ["markPx"] = Text(market.MarkPrice),
            ["midPx"] = bid.HasValue && ask.HasValue ? Text((bid.Value + ask.Value) / 2) : null,
            ["dayNtlVlm"] = Text(dayTrades.Sum(x => x.Price * x.Size)),
            ["prevDayPx"] = Text(before?.Price ?? dayTrades.FirstOrDefault()?.Price ?? market.MarkPrice)
        };
    }

    /// <summary>Candles of the trades whose bucket opens between startTime and endTime.</summary>
    private JsonArray CandleSnapshot(JsonObject? request)
    {
        var market = MarketOf((string?)request?["coin"] ?? "");
        var interval = (string?)request?["interval"] ?? "1m";
        var start = (long?)request?["startTime"] ?? 0;
        var end = (long?)request?["endTime"] ?? Now();
        if (market == null)
        {
            return new JsonArray();
        }

        // Every candle whose bucket opens in the range is returned, however many there are.
        // Hyperliquid serves only the most recent 5000 candles. Intervals with no trades produce
        // no candle here.
        return new JsonArray(_trades.Where(x => x.Coin == market.Name)
            .GroupBy(x => BucketStart(x.Time, interval))
            .Where(x => x.Key >= start && x.Key <= end)
            .OrderBy(x => x.Key)
            .Select(x => (JsonNode?)Candle(market.Name, interval, x.Key, x.ToList()))
            .ToArray());
    }

    private static JsonObject Candle(string coin, string interval, long open, List<Trade> trades)
    {
        return new JsonObject
        {
            ["t"] = open, ["T"] = BucketEnd(open, interval), ["s"] = coin, ["i"] = interval,
            ["o"] = Text(trades[0].Price), ["c"] = Text(trades[^1].Price),
            ["h"] = Text(trades.Max(x => x.Price)), ["l"] = Text(trades.Min(x => x.Price)),
            ["v"] = Text(trades.Sum(x => x.Size)), ["n"] = trades.Count
        };
    }

    private static long BucketStart(long time, string interval)
    {
        if (interval == "1M")
        {
            var date = DateTimeOffset.FromUnixTimeMilliseconds(time).UtcDateTime;
            return new DateTimeOffset(new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        var length = IntervalLength(interval);
        // Weeks start on Monday, as the exchange's do (the epoch was a Thursday).
        var offset = interval == "1w" ? 4 * 86_400_000L : 0;
        return time - ((time - offset) % length + length) % length;
    }

    private static long BucketEnd(long open, string interval)
    {
        if (interval == "1M")
        {
            return new DateTimeOffset(DateTimeOffset.FromUnixTimeMilliseconds(open).UtcDateTime.AddMonths(1)).ToUnixTimeMilliseconds() - 1;
        }

        return open + IntervalLength(interval) - 1;
    }

    private static long IntervalLength(string interval)
    {
        var unit = interval[^1] switch { 'm' => 60_000L, 'h' => 3_600_000L, 'd' => 86_400_000L, 'w' => 604_800_000L, _ => 60_000L };
        return long.Parse(interval[..^1], CultureInfo.InvariantCulture) * unit;
    }

    private JsonObject Book(Market market)
    {
        // Every price level on each side is listed, both in the /info answer and in each l2Book
        // push. Hyperliquid's l2Book gives at most 20 levels per side.
        JsonArray Side(bool isBuy) => new(_orders.Where(x => x.Market == market && !x.IsTrigger && x.IsBuy == isBuy)
            .GroupBy(x => x.Price)
            .OrderBy(x => isBuy ? -x.Key : x.Key)
            .Select(x => (JsonNode?)new JsonObject { ["px"] = Text(x.Key), ["sz"] = Text(x.Sum(o => o.Size)), ["n"] = x.Count() })
            .ToArray());

        return new JsonObject { ["coin"] = market.Name, ["time"] = Now(), ["levels"] = new JsonArray(Side(true), Side(false)) };
    }

    private JsonObject L4Book(Market market)
    {
        JsonArray Side(bool isBuy) => new(_orders.Where(x => x.Market == market && !x.IsTrigger && x.IsBuy == isBuy)
            .OrderBy(x => isBuy ? -x.Price : x.Price).ThenBy(x => x.Timestamp)
            .Select(x => (JsonNode?)new JsonObject
            {
                ["oid"] = x.Oid, ["user"] = x.User, ["side"] = x.IsBuy ? "B" : "A",
                ["px"] = Text(x.Price), ["sz"] = Text(x.Size), ["time"] = x.Timestamp
            })
            .ToArray());

        return new JsonObject { ["coin"] = market.Name, ["time"] = Now(), ["isSnapshot"] = true, ["levels"] = new JsonArray(Side(true), Side(false)) };
    }

    /// <summary>
    /// Account value is the balance plus unrealized PnL; each position holds its notional at the
    /// mark price over its leverage as margin; withdrawable is what the margin leaves.
    /// </summary>
    private JsonObject ClearinghouseState(string user)
    {
        var state = User(user);
        var positions = new JsonArray();
        decimal unrealized = 0, marginUsed = 0, notional = 0;
        foreach (var (coin, position) in state.Positions.Where(x => x.Value.Size != 0))
        {
            var market = MarketOf(coin)!;
            var (leverage, isCross) = LeverageSetting(state, market);
            var value = Math.Abs(position.Size) * market.MarkPrice;
            var pnl = position.Size * (market.MarkPrice - position.EntryPrice);
            var margin = value / leverage;
            unrealized += pnl;
            marginUsed += margin;
            notional += value;
            // liquidationPx here is the price at which the position loses its whole initial
            // margin. For example, a long entered at 100 with 10x leverage gives 100 × (1 − 1/10)
            // = 90. Hyperliquid's figure accounts for maintenance margin and, for cross positions,
            // the account's balance. Hyperliquid also actually liquidates, which nothing here
            // does.
            positions.Add(new JsonObject
            {
                ["type"] = "oneWay",
                ["position"] = new JsonObject
                {
                    ["coin"] = coin, ["szi"] = Text(position.Size), ["entryPx"] = Text(position.EntryPrice),
                    ["positionValue"] = Text(value), ["unrealizedPnl"] = Text(pnl),
                    ["liquidationPx"] = Text(position.EntryPrice * (position.Size > 0 ? 1 - 1m / leverage : 1 + 1m / leverage)),
                    ["marginUsed"] = Text(margin), ["maxLeverage"] = market.MaxLeverage,
                    ["leverage"] = new JsonObject { ["type"] = isCross ? "cross" : "isolated", ["value"] = leverage }
                }
            });
        }

        var accountValue = state.PerpBalance + unrealized;
        JsonObject Summary() => new()
        {
            ["accountValue"] = Text(accountValue), ["totalNtlPos"] = Text(notional),
            ["totalRawUsd"] = Text(state.PerpBalance), ["totalMarginUsed"] = Text(marginUsed)
        };

        // The cross summary is the same object as the full summary, so isolated positions are
        // counted in it. Hyperliquid's crossMarginSummary leaves isolated positions out.
        return new JsonObject
        {
            ["marginSummary"] = Summary(), ["crossMarginSummary"] = Summary(),
            ["withdrawable"] = Text(Math.Max(0, accountValue - marginUsed)),
            ["assetPositions"] = positions, ["time"] = Now()
        };
    }

    /// <summary>Spot balances; USDC held by resting spot buys counts as hold.</summary>
    private JsonObject SpotClearinghouseState(string user)
    {
        var state = User(user);
        var balances = new JsonArray();
        foreach (var (coin, total) in state.SpotBalances)
        {
            var hold = string.Equals(coin, "USDC", StringComparison.OrdinalIgnoreCase)
                ? _orders.Where(x => x.User == user && x.Market.IsSpot && x.IsBuy).Sum(x => x.Price * x.Size)
                : _orders.Where(x => x.User == user && x.Market.IsSpot && !x.IsBuy && x.Market.BaseToken == coin).Sum(x => x.Size);
            balances.Add(new JsonObject { ["coin"] = coin, ["total"] = Text(total), ["hold"] = Text(hold), ["entryNtl"] = "0.0" });
        }

        return new JsonObject { ["balances"] = balances };
    }

    private static JsonObject OrderJson(RestingOrder order)
    {
        return new JsonObject
        {
            ["coin"] = order.Market.Name, ["side"] = order.IsBuy ? "B" : "A", ["limitPx"] = Text(order.Price),
            ["sz"] = Text(order.Size), ["oid"] = order.Oid, ["timestamp"] = order.Timestamp, ["origSz"] = Text(order.OriginalSize),
            ["cloid"] = order.Cloid,
            ["orderType"] = order.IsTrigger ? (order.IsMarketTrigger ? "Stop Market" : "Stop Limit") : "Limit",
            ["isTrigger"] = order.IsTrigger, ["triggerPx"] = Text(order.TriggerPrice),
            ["triggerCondition"] = order.IsTrigger ? (order.IsBuy ? "Price above " : "Price below ") + Text(order.TriggerPrice) : "N/A",
            ["reduceOnly"] = order.ReduceOnly, ["isPositionTpsl"] = false, ["tif"] = order.IsTrigger ? null : order.Tif
        };
    }

    // ---- /exchange ----

    private JsonObject Exchange(JsonObject? body)
    {
        var action = body?["action"] as JsonObject;
        if (action == null)
        {
            return Err("Failed to deserialize the JSON body into the target type");
        }

        _actions.Add((JsonObject)action.DeepClone());
        var userSigned = (string?)action["type"] is "approveAgent" or "approveBuilderFee";
        var user = userSigned ? SignerOf(action, body!["signature"] as JsonObject)
            : (string?)body!["vaultAddress"] is { Length: > 0 } vault ? Normalize(vault) : _lastAgentUser;
        if (user == null)
        {
            return Err("User or API Wallet does not exist.");
        }

        var nonce = (long?)body["nonce"] ?? 0;
        // Only an exact repeat for the same account is refused here; any value, 0 included, is
        // taken and every nonce is kept. Hyperliquid keeps each signer's 100 highest nonces and
        // refuses a nonce not above the smallest of them. It also requires the nonce to fall
        // between two days before and one day after its own time.
        if (!User(user).Nonces.Add(nonce))
        {
            return Err("Nonce already used.");
        }

        if ((long?)body["expiresAfter"] is long expiresAfter && expiresAfter < Now())
        {
            return Err("Action expired.");
        }

        JsonObject response;
        switch ((string?)action["type"])
        {
            case "order":
                var statuses = new JsonArray();
                foreach (var order in (action["orders"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    statuses.Add(PlaceOrder(user, order, action["builder"] as JsonObject));
                }

                response = Ok("order", statuses);
                break;
            case "cancel":
            case "cancelByCloid":
                var byCloid = (string?)action["type"] == "cancelByCloid";
                response = Ok("cancel", new JsonArray((action["cancels"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(x => Cancel(user, (int?)x[byCloid ? "asset" : "a"] ?? -1, byCloid ? null : (long?)x["o"], byCloid ? (string?)x["cloid"] : null))
                    .ToArray()));
                break;
            case "modify":
                var target = action["oid"] is JsonValue id && id.TryGetValue<long>(out var oid)
                    ? _orders.FirstOrDefault(x => x.User == user && x.Oid == oid)
                    : _orders.FirstOrDefault(x => x.User == user && string.Equals(x.Cloid, (string?)action["oid"], StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    return Err("Cannot modify canceled or filled order");
                }

                // The order keeps its oid and takes the new order's price, size and cloid.
                RemoveOrder(target, "canceled");
                response = Ok("order", new JsonArray(PlaceOrder(user, action["order"] as JsonObject ?? new JsonObject(), null, target.Oid)));
                break;
            case "updateLeverage":
                var market = _markets.FirstOrDefault(x => x.Asset == ((int?)action["asset"] ?? -1) && !x.IsSpot);
                var leverage = (int?)action["leverage"] ?? 0;
                var isCross = (bool?)action["isCross"] ?? true;
                if (market == null || leverage < 1 || leverage > market.MaxLeverage)
                {
                    return Err("Invalid leverage value");
                }

                if (isCross && market.OnlyIsolated)
                {
                    return Err("Cross margin is not allowed for this asset.");
                }

                User(user).Leverage[market.Name] = (leverage, isCross);
                response = new JsonObject { ["status"] = "ok", ["response"] = new JsonObject { ["type"] = "default" } };
                break;
            case "approveAgent":
                ApproveAgent(user, (string?)action["agentAddress"] ?? "", (string?)action["agentName"] ?? "");
                response = new JsonObject { ["status"] = "ok", ["response"] = new JsonObject { ["type"] = "default" } };
                break;
            case "approveBuilderFee":
                // "0.1%" is 10 basis points, 100 tenths of one.
                var percent = decimal.Parse(((string?)action["maxFeeRate"] ?? "0").TrimEnd('%'), CultureInfo.InvariantCulture);
                ApproveBuilderFee(user, (string?)action["builder"] ?? "", (long)(percent * 1000));
                response = new JsonObject { ["status"] = "ok", ["response"] = new JsonObject { ["type"] = "default" } };
                break;
            default:
                return Err("Unknown action type " + (string?)action["type"]);
        }

        PushAccount(user);
        return response;
    }

    /// <summary>
    /// Checks the order as the exchange does (size decimals, $10 minimum, builder fee approved,
    /// reduce-only against the position, margin), then matches it against the book.
    /// </summary>
    private JsonNode PlaceOrder(string user, JsonObject order, JsonObject? builder, long? oid = null)
    {
        var asset = (int?)order["a"] ?? -1;
        var market = _markets.FirstOrDefault(x => x.Asset == asset);
        if (market == null)
        {
            return Error("Asset not found. asset=" + asset);
        }

        var isBuy = (bool?)order["b"] ?? false;
        var price = Number(order["p"]);
        var size = Number(order["s"]);
        var reduceOnly = (bool?)order["r"] ?? false;
        var trigger = order["t"]?["trigger"] as JsonObject;
        var tif = (string?)order["t"]?["limit"]?["tif"] ?? "Gtc";
        var state = User(user);
        // Only the size is checked for precision; the price is not checked against any tick.
        // Hyperliquid refuses a price with more than five significant figures. For perpetuals it
        // also refuses more than 6 minus szDecimals decimal places, and for spot more than 8 minus
        // szDecimals.
        if (size <= 0 || decimal.Round(size, market.SizeDecimals) != size)
        {
            return Error("Order has invalid size.");
        }

        if (price * size < 10m)
        {
            return Error("Order must have minimum value of $10. asset=" + asset);
        }

        var builderFee = builder == null ? 0 : (long?)builder["f"] ?? 0;
        // An approval here has no ceiling, so any approved rate can be charged. Hyperliquid caps
        // builder fees at 0.1 % on perpetuals and 1 % on spot.
        if (builder != null && state.BuilderFees.GetValueOrDefault(Normalize((string?)builder["b"] ?? "")) < builderFee)
        {
            return Error("Builder fee has not been approved.");
        }

        var position = state.Positions.GetValueOrDefault(market.Name)?.Size ?? 0;
        if (reduceOnly && ((isBuy ? position >= 0 : position <= 0) || size > Math.Abs(position)))
        {
            return Error("Reduce only order would increase position. asset=" + asset);
        }

        // Spot orders are never checked against the spot balance here, so a spot buy can drive the
        // USDC balance below zero in Fill. Hyperliquid refuses a spot order that the account's
        // balance cannot cover.
        if (!market.IsSpot && !reduceOnly)
        {
            var withdrawable = Number(ClearinghouseState(user)["withdrawable"]);
            if (price * size / LeverageSetting(state, market).Leverage > withdrawable)
            {
                return Error("Insufficient margin to place order. asset=" + asset);
            }
        }

        var resting = new RestingOrder
        {
            Oid = oid ?? _nextOid++, User = user, Market = market, IsBuy = isBuy, Price = price, Size = size, OriginalSize = size,
            Cloid = (string?)order["c"], Timestamp = Now(), ReduceOnly = reduceOnly, Tif = tif
        };

        if (trigger != null)
        {
            resting.IsTrigger = true;
            resting.IsMarketTrigger = (bool?)trigger["isMarket"] ?? true;
            resting.TriggerPrice = Number(trigger["triggerPx"]);
            _orders.Add(resting);
            PushOrderUpdate(resting, "open");
            return new JsonObject { ["resting"] = new JsonObject { ["oid"] = resting.Oid } };
        }

        decimal filled = 0, cost = 0;
        while (resting.Size > 0)
        {
            var maker = _orders.Where(x => x.Market == market && !x.IsTrigger && x.IsBuy != isBuy && (isBuy ? x.Price <= price : x.Price >= price))
                .OrderBy(x => isBuy ? x.Price : -x.Price).ThenBy(x => x.Timestamp).FirstOrDefault();
            if (maker == null)
            {
                break;
            }

            var quantity = Math.Min(maker.Size, resting.Size);
            maker.Size -= quantity;
            resting.Size -= quantity;
            filled += quantity;
            cost += quantity * maker.Price;
            var trade = RecordTrade(market, isBuy, maker.Price, quantity, Now(), isBuy ? user : maker.User, isBuy ? maker.User : user);
            Fill(resting, trade, true, builderFee, builder);
            Fill(maker, trade, false, 0, null);
            if (maker.Size == 0)
            {
                RemoveOrder(maker, "filled");
            }
            else
            {
                PushOrderUpdate(maker, "open");
            }
        }

        // Any tif other than Gtc, Alo included, runs through the matching loop above, and its
        // unfilled rest is dropped. Hyperliquid cancels an Alo order that would cross the book
        // instead of filling it, and rests an Alo order that would not cross.
        if (resting.Size > 0 && tif == "Gtc")
        {
            _orders.Add(resting);
            PushOrderUpdate(resting, "open");
            PushBook(market);
            return new JsonObject { ["resting"] = new JsonObject { ["oid"] = resting.Oid } };
        }

        if (filled == 0)
        {
            return Error("Order could not immediately match against any resting orders. asset=" + asset);
        }

        PushOrderUpdate(resting, resting.Size == 0 ? "filled" : "canceled");
        PushBook(market);
        return new JsonObject
        {
            ["filled"] = new JsonObject { ["totalSz"] = Text(filled), ["avgPx"] = Text(cost / filled), ["oid"] = resting.Oid }
        };
    }

    private JsonNode Cancel(string user, int asset, long? oid, string? cloid)
    {
        var order = _orders.FirstOrDefault(x => x.User == user && x.Market.Asset == asset &&
                                                (oid.HasValue ? x.Oid == oid : string.Equals(x.Cloid, cloid, StringComparison.OrdinalIgnoreCase)));
        if (order == null)
        {
            return Error("Order was never placed, already canceled, or filled. asset=" + asset);
        }

        RemoveOrder(order, "canceled");
        return "success";
    }

    private void RemoveOrder(RestingOrder order, string status)
    {
        _orders.Remove(order);
        PushOrderUpdate(order, status);
        PushBook(order.Market);
    }

    /// <summary>
    /// One side of a trade for its user: the position (perpetual) or balances (spot) move, closed
    /// PnL is realized, the fee is paid, and the fill is kept and pushed.
    /// </summary>
    private void Fill(RestingOrder order, Trade trade, bool isTaker, long builderFee, JsonObject? builder)
    {
        var state = User(order.User);
        var notional = trade.Price * trade.Size;
        var fee = notional * (isTaker ? TakerFeeRate : MakerFeeRate) + notional * builderFee / 100_000m;
        decimal closedPnl = 0;
        string direction;
        if (order.Market.IsSpot)
        {
            var sign = order.IsBuy ? 1 : -1;
            state.SpotBalances["USDC"] = state.SpotBalances.GetValueOrDefault("USDC") - sign * notional - fee;
            state.SpotBalances[order.Market.BaseToken] = state.SpotBalances.GetValueOrDefault(order.Market.BaseToken) + sign * trade.Size;
            direction = order.IsBuy ? "Buy" : "Sell";
        }
        else
        {
            if (!state.Positions.TryGetValue(order.Market.Name, out var position))
            {
                state.Positions[order.Market.Name] = position = new Position();
            }

            var signed = order.IsBuy ? trade.Size : -trade.Size;
            var closing = position.Size != 0 && Math.Sign(position.Size) != Math.Sign(signed);
            direction = (closing ? "Close " : "Open ") + ((closing ? position.Size > 0 : order.IsBuy) ? "Long" : "Short");
            if (closing)
            {
                var closed = Math.Min(Math.Abs(signed), Math.Abs(position.Size));
                closedPnl = closed * (trade.Price - position.EntryPrice) * Math.Sign(position.Size);
                var rest = position.Size + signed;
                position.EntryPrice = rest == 0 ? 0 : Math.Sign(rest) == Math.Sign(position.Size) ? position.EntryPrice : trade.Price;
                position.Size = rest;
            }
            else
            {
                position.EntryPrice = (Math.Abs(position.Size) * position.EntryPrice + trade.Size * trade.Price) / (Math.Abs(position.Size) + trade.Size);
                position.Size += signed;
            }

            state.PerpBalance += closedPnl - fee;
        }

        if (builder != null)
        {
            User((string?)builder["b"] ?? "").PerpBalance += notional * builderFee / 100_000m;
        }

        var fill = new JsonObject
        {
            ["coin"] = order.Market.Name, ["px"] = Text(trade.Price), ["sz"] = Text(trade.Size), ["side"] = order.IsBuy ? "B" : "A",
            ["time"] = trade.Time, ["dir"] = direction, ["closedPnl"] = Text(closedPnl),
            ["hash"] = "0x" + Convert.ToHexString(SHA256.HashData(BitConverter.GetBytes(trade.Tid))).ToLowerInvariant(),
            ["oid"] = order.Oid, ["crossed"] = isTaker, ["fee"] = Text(fee), ["tid"] = trade.Tid, ["feeToken"] = "USDC", ["cloid"] = order.Cloid
        };
        state.Fills.Add(fill);
        Push("userFills", null, null, order.User, new JsonObject { ["user"] = order.User, ["fills"] = new JsonArray(fill.DeepClone()) });
        PushAccount(order.User);
    }

    private Trade RecordTrade(Market market, bool buyerAggressor, decimal price, decimal size, long time, string buyer, string seller)
    {
        var trade = new Trade(market.Name, buyerAggressor, price, size, time, _nextTid++, buyer, seller);
        _trades.Add(trade);
        // The mark price, which is also reported as the oracle price, simply becomes the last
        // trade price. Hyperliquid takes its oracle from external spot prices and its mark from a
        // median that includes its own book.
        market.MarkPrice = price;
        Push("trades", market.Name, null, null, new JsonArray(new JsonObject
        {
            ["coin"] = market.Name, ["side"] = buyerAggressor ? "B" : "A", ["px"] = Text(price), ["sz"] = Text(size),
            ["time"] = time, ["tid"] = trade.Tid, ["users"] = new JsonArray(buyer, seller)
        }));

        foreach (var interval in SubscribedIntervals(market.Name))
        {
            var open = BucketStart(time, interval);
            Push("candle", market.Name, interval, null, Candle(market.Name, interval, open,
                _trades.Where(x => x.Coin == market.Name && BucketStart(x.Time, interval) == open).ToList()));
        }

        return trade;
    }

    // ---- sockets ----

    private async Task RunSocketAsync(HttpContext context, List<SocketClient> registry, Action<SocketClient, JsonObject> handle)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }

        var client = new SocketClient { Socket = await context.WebSockets.AcceptWebSocketAsync() };
        lock (_sync) registry.Add(client);
        var pump = PumpAsync(client);
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (client.Socket.State == WebSocketState.Open)
            {
                var result = await client.Socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None);
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                if (JsonNode.Parse(text) is JsonObject request)
                {
                    lock (_sync) handle(client, request);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or InvalidOperationException)
        {
        }
        finally
        {
            lock (_sync) registry.Remove(client);
            client.Outbox.Writer.TryComplete();
            await pump;
        }
    }

    private void HandleSocketMessage(SocketClient client, JsonObject request)
    {
        var method = (string?)request["method"];
        if (method == "ping")
        {
            Send(client, new JsonObject { ["channel"] = "pong" });
            return;
        }

        if (request["subscription"] is not JsonObject subscription || method is not ("subscribe" or "unsubscribe"))
        {
            return;
        }

        var type = (string?)subscription["type"] ?? "";
        var coin = (string?)subscription["coin"];
        var user = (string?)subscription["user"];
        var key = Key(type, coin, (string?)subscription["interval"], user);
        if (method == "unsubscribe")
        {
            client.Subscriptions.Remove(key);
        }
        else
        {
            client.Subscriptions.Add(key);
        }

        Send(client, new JsonObject
        {
            ["channel"] = "subscriptionResponse",
            ["data"] = new JsonObject { ["method"] = method, ["subscription"] = subscription.DeepClone() }
        });
        if (method == "unsubscribe")
        {
            return;
        }

        var normalizedUser = Normalize(user ?? "");
        switch (type)
        {
            case "l2Book" when MarketOf(coin ?? "") is { } market:
                Send(client, new JsonObject { ["channel"] = "l2Book", ["data"] = Book(market) });
                break;
            case "clearinghouseState" or "spotClearinghouseState" or "openOrders":
                var state = AccountMessage(type, normalizedUser);
                Changed(type, normalizedUser, state);
                Send(client, new JsonObject { ["channel"] = type, ["data"] = state });
                break;
            case "userFills":
                Send(client, new JsonObject
                {
                    ["channel"] = "userFills",
                    ["data"] = new JsonObject { ["isSnapshot"] = true, ["user"] = normalizedUser, ["fills"] = new JsonArray(User(normalizedUser).Fills.Select(x => x.DeepClone()).ToArray()) }
                });
                break;
        }
    }

    private void HandleL4Message(SocketClient client, JsonObject request)
    {
        var subscription = request["subscription"] as JsonObject;
        var key = Key("l4Book", (string?)subscription?["coin"], null, null);
        if ((string?)request["method"] == "unsubscribe")
        {
            client.Subscriptions.Remove(key);
            return;
        }

        if ((string?)request["method"] == "subscribe" && MarketOf((string?)subscription?["coin"] ?? "") is { } market && client.Subscriptions.Add(key))
        {
            Send(client, new JsonObject { ["channel"] = "l4Book", ["data"] = L4Book(market) });
        }
    }

    private JsonObject AccountMessage(string type, string user)
    {
        return type switch
        {
            "clearinghouseState" => new JsonObject { ["user"] = user, ["clearinghouseState"] = ClearinghouseState(user) },
            "spotClearinghouseState" => new JsonObject { ["user"] = user, ["spotClearinghouseState"] = SpotClearinghouseState(user) },
            _ => new JsonObject { ["user"] = user, ["orders"] = new JsonArray(_orders.Where(x => x.User == user).Select(OrderJson).ToArray<JsonNode?>()) }
        };
    }

    /// <summary>Pushes each of the user's states that changed since it was last sent.</summary>
    private void PushAccount(string user)
    {
        foreach (var type in new[] { "clearinghouseState", "spotClearinghouseState", "openOrders" })
        {
            var message = AccountMessage(type, user);
            if (Changed(type, user, message))
            {
                Push(type, null, null, user, message);
            }
        }
    }

    /// <summary>Records the state as the one last sent; false when it is the same (its time aside).</summary>
    private bool Changed(string type, string user, JsonObject message)
    {
        var compared = (JsonObject)message.DeepClone();
        (compared["clearinghouseState"] as JsonObject)?.Remove("time");
        var text = compared.ToJsonString();
        var key = type + "|" + user;
        if (_sent.TryGetValue(key, out var last) && last == text)
        {
            return false;
        }

        _sent[key] = text;
        return true;
    }

    private void PushOrderUpdate(RestingOrder order, string status)
    {
        var basic = OrderJson(order);
        Push("orderUpdates", null, null, order.User, new JsonArray(new JsonObject
        {
            ["order"] = new JsonObject
            {
                ["coin"] = basic["coin"]!.DeepClone(), ["side"] = basic["side"]!.DeepClone(), ["limitPx"] = basic["limitPx"]!.DeepClone(),
                ["sz"] = basic["sz"]!.DeepClone(), ["oid"] = order.Oid, ["timestamp"] = order.Timestamp,
                ["origSz"] = basic["origSz"]!.DeepClone(), ["cloid"] = order.Cloid
            },
            ["status"] = status,
            ["statusTimestamp"] = Now()
        }));
    }

    private void PushBook(Market market)
    {
        Push("l2Book", market.Name, null, null, Book(market));
        var key = Key("l4Book", market.Name, null, null);
        foreach (var client in _l4Sockets.Where(x => x.Subscriptions.Contains(key)))
        {
            Send(client, new JsonObject { ["channel"] = "l4Book", ["data"] = L4Book(market) });
        }
    }

    private void Push(string type, string? coin, string? interval, string? user, JsonNode data)
    {
        var key = Key(type, coin, interval, user);
        foreach (var client in _sockets.Where(x => x.Subscriptions.Contains(key)))
        {
            Send(client, new JsonObject { ["channel"] = type, ["data"] = data.DeepClone() });
        }
    }

    private IEnumerable<string> SubscribedIntervals(string coin)
    {
        var prefix = Key("candle", coin, null, null).Split('|');
        return _sockets.SelectMany(x => x.Subscriptions)
            .Select(x => x.Split('|'))
            .Where(x => x[0] == prefix[0] && x[1] == prefix[1])
            .Select(x => x[2])
            .Distinct()
            .ToList();
    }

    /// <summary>Queues the message; the socket's pump sends its messages in the order they were made.</summary>
    private static void Send(SocketClient client, JsonObject message)
    {
        client.Outbox.Writer.TryWrite(Encoding.UTF8.GetBytes(message.ToJsonString()));
    }

    private static async Task PumpAsync(SocketClient client)
    {
        try
        {
            await foreach (var bytes in client.Outbox.Reader.ReadAllAsync())
            {
                await client.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
        }
    }

    // ---- helpers ----

    private static string Key(string type, string? coin, string? interval, string? user)
    {
        return string.Join("|", type, (coin ?? "").ToUpperInvariant(), interval ?? "", Normalize(user ?? ""));
    }

    private Market? MarketOf(string coin) => _markets.FirstOrDefault(x => string.Equals(x.Name, coin.Trim(), StringComparison.OrdinalIgnoreCase));

    private (int Leverage, bool IsCross) LeverageSetting(UserState state, Market market)
    {
        return state.Leverage.TryGetValue(market.Name, out var setting) ? setting : (Math.Min(20, Math.Max(1, market.MaxLeverage)), !market.OnlyIsolated);
    }

    private (decimal? Bid, decimal? Ask) BestPrices(Market market)
    {
        var book = _orders.Where(x => x.Market == market && !x.IsTrigger).ToList();
        return (book.Where(x => x.IsBuy).Select(x => (decimal?)x.Price).Max(), book.Where(x => !x.IsBuy).Select(x => (decimal?)x.Price).Min());
    }

    private UserState User(string user)
    {
        var key = Normalize(user);
        if (!_users.TryGetValue(key, out var state))
        {
            _users[key] = state = new UserState();
        }

        return state;
    }

    private static string Normalize(string address) => address.Trim().ToLowerInvariant();

    /// <summary>
    /// The main wallet that signed a user-signed action: its fields (all but type and
    /// signatureChainId) as the HyperliquidTransaction EIP-712 struct under the
    /// HyperliquidSignTransaction domain of the action's signature chain.
    /// </summary>
    private static string? SignerOf(JsonObject action, JsonObject? signature)
    {
        try
        {
            var type = (string)action["type"]!;
            var fields = type == "approveAgent"
                ? new[] { ("hyperliquidChain", "string"), ("agentAddress", "address"), ("agentName", "string"), ("nonce", "uint64") }
                : new[] { ("hyperliquidChain", "string"), ("maxFeeRate", "string"), ("builder", "address"), ("nonce", "uint64") };
            var primaryType = "HyperliquidTransaction:" + char.ToUpperInvariant(type[0]) + type.Substring(1);
            var message = new JsonObject();
            foreach (var (name, _) in fields)
            {
                message[name] = action[name]?.DeepClone();
            }

            var typedData = new JsonObject
            {
                ["types"] = new JsonObject
                {
                    ["EIP712Domain"] = Fields(("name", "string"), ("version", "string"), ("chainId", "uint256"), ("verifyingContract", "address")),
                    [primaryType] = Fields(fields)
                },
                ["primaryType"] = primaryType,
                ["domain"] = new JsonObject
                {
                    ["name"] = "HyperliquidSignTransaction", ["version"] = "1",
                    ["chainId"] = Convert.ToInt64((string)action["signatureChainId"]!, 16),
                    ["verifyingContract"] = "0x0000000000000000000000000000000000000000"
                },
                ["message"] = message
            };
            var v = (int)signature!["v"]!;
            var signatureHex = (string)signature["r"]! + ((string)signature["s"]!).Substring(2) + v.ToString("x2");
            return Normalize(new Eip712TypedDataSigner().RecoverFromSignatureV4(typedData.ToJsonString(), signatureHex));
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or NullReferenceException or InvalidOperationException)
        {
            return null;
        }
    }

    private static JsonArray Fields(params (string Name, string Type)[] fields)
        => new(fields.Select(x => (JsonNode)new JsonObject { ["name"] = x.Name, ["type"] = x.Type }).ToArray());

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static string Text(decimal value) => value.ToString("0.############", CultureInfo.InvariantCulture);

    private static decimal Number(JsonNode? node)
    {
        return node is JsonValue value && decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    private static JsonObject Error(string message) => new() { ["error"] = message };

    private static JsonObject Err(string message) => new() { ["status"] = "err", ["response"] = message };

    private static JsonObject Ok(string type, JsonArray statuses)
    {
        return new JsonObject { ["status"] = "ok", ["response"] = new JsonObject { ["type"] = type, ["data"] = new JsonObject { ["statuses"] = statuses } } };
    }

    private static async Task<JsonObject?> ReadBody(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
