// Stand-in for a Binance host (the live exchange, the testnet or Binance.US, spot or futures) that
// BinanceClient talks to through BinanceEndpoints. Written from what the client sends and reads,
// after Binance's public API documentation: the server time (api/v3/time, fapi/v1/time), the
// exchange information of the symbols it is given (exchangeInfo), klines of a symbol, interval and
// time range built from the trades it is given (klines), and raw kline streams
// (ws/<symbol>@kline_<interval>) that push the candle each new trade makes. It keeps symbols,
// trades, the open streams and the requests it was sent in memory. Unknown symbols and intervals
// get Binance's error bodies ({"code":-1121,...}, {"code":-1120,...}) with 400.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BinanceStandIn;

/// <summary>
/// One trade the stand-in holds for a symbol; its klines and kline events are built from these.
/// A buyer that is not the maker is a taker buy.
/// </summary>
public sealed record BinanceStandInTrade(DateTime TimeUtc, decimal Price, decimal Quantity, bool BuyerIsMaker = false);

public sealed class BinanceStandInServer : IAsyncDisposable
{
    private const int MaxKlines = 1000;

    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static readonly Dictionary<string, TimeSpan> Intervals = new(StringComparer.Ordinal)
    {
        ["1s"] = TimeSpan.FromSeconds(1), ["1m"] = TimeSpan.FromMinutes(1), ["3m"] = TimeSpan.FromMinutes(3),
        ["5m"] = TimeSpan.FromMinutes(5), ["15m"] = TimeSpan.FromMinutes(15), ["30m"] = TimeSpan.FromMinutes(30),
        ["1h"] = TimeSpan.FromHours(1), ["2h"] = TimeSpan.FromHours(2), ["4h"] = TimeSpan.FromHours(4),
        ["6h"] = TimeSpan.FromHours(6), ["8h"] = TimeSpan.FromHours(8), ["12h"] = TimeSpan.FromHours(12),
        ["1d"] = TimeSpan.FromDays(1), ["3d"] = TimeSpan.FromDays(3), ["1w"] = TimeSpan.FromDays(7),
        ["1M"] = TimeSpan.Zero
    };

    private sealed record Symbol(string Name, string BaseAsset, string QuoteAsset, decimal TickSize, decimal MinQty, decimal MinNotional);

    private sealed record Trade(long Id, DateTime TimeUtc, decimal Price, decimal Quantity, bool BuyerIsMaker);

    private sealed record Kline(DateTime Open, DateTime Close, IReadOnlyList<Trade> Trades);

    /// <summary>An open kline stream: what it follows, the messages waiting for it, and the open time of the last candle it was sent.</summary>
    private sealed class Subscriber(string name, string symbol, string interval)
    {
        public string Name { get; } = name;
        public string Symbol { get; } = symbol;
        public string Interval { get; } = interval;
        public Channel<string> Messages { get; } = Channel.CreateUnbounded<string>();
        public DateTime? LastOpen { get; set; }
    }

    private readonly object _sync = new();
    private readonly List<Symbol> _symbols = new();
    private readonly Dictionary<string, List<Trade>> _trades = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Subscriber> _subscribers = new();
    private readonly ConcurrentQueue<string> _requests = new();
    private long _nextTradeId = 1;
    private WebApplication _app = null!;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>The address for a Binance connection's Server option ("http://127.0.0.1:5050").</summary>
    public string RestAddress => BaseAddress.GetLeftPart(UriPartial.Authority);

    /// <summary>The stream address that Server option gives ("ws://127.0.0.1:5050/ws").</summary>
    public string StreamAddress => "ws://" + BaseAddress.Authority + "/ws";

    /// <summary>How far this host's clock runs ahead of the machine's; its server time adds it.</summary>
    public TimeSpan ClockOffset { get; set; }

    /// <summary>Path and query of each REST request received, in order.</summary>
    public IReadOnlyList<string> Requests => _requests.ToArray();

    public static async Task<BinanceStandInServer> StartAsync(int port = 0)
    {
        var server = new BinanceStandInServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        server._app = builder.Build();
        server._app.UseWebSockets();
        server._app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/ws"))
                server._requests.Enqueue(context.Request.Path + context.Request.QueryString);
            await next();
        });
        foreach (var prefix in new[] { "/api/v3", "/fapi/v1" })
        {
            server._app.MapGet(prefix + "/time", server.Time);
            server._app.MapGet(prefix + "/exchangeInfo", server.ExchangeInfo);
            server._app.MapGet(prefix + "/klines", server.Klines);
        }

        server._app.Map("/ws/{stream}", server.Stream);
        await server._app.StartAsync();

        var address = server._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseAddress = new Uri(address);
        return server;
    }

    /// <summary>
    /// Adds a trading symbol ("BTCUSDT") with its assets and its PRICE_FILTER tick size, LOT_SIZE
    /// minimum quantity and NOTIONAL minimum notional.
    /// </summary>
    public void AddSymbol(string symbol, string baseAsset, string quoteAsset, decimal tickSize = 0.01m, decimal minQty = 0.001m, decimal minNotional = 5m)
    {
        lock (_sync) _symbols.Add(new Symbol(symbol.ToUpperInvariant(), baseAsset, quoteAsset, tickSize, minQty, minNotional));
    }

    /// <summary>
    /// Adds trades of a symbol. Each open stream of the symbol is sent, per trade in time order,
    /// the candle of its interval that the trade is in; when the trade opens a later candle, the
    /// one before is sent first marked final.
    /// </summary>
    public void AddTrades(string symbol, params BinanceStandInTrade[] trades)
    {
        symbol = symbol.ToUpperInvariant();
        lock (_sync)
        {
            if (!_trades.TryGetValue(symbol, out var list))
                _trades[symbol] = list = new List<Trade>();

            foreach (var trade in trades.OrderBy(x => x.TimeUtc))
            {
                // Kept in time order, a later trade of the same time after the earlier one.
                list.Insert(list.FindLastIndex(x => x.TimeUtc <= trade.TimeUtc) + 1,
                    new Trade(_nextTradeId++, trade.TimeUtc, trade.Price, trade.Quantity, trade.BuyerIsMaker));
                foreach (var subscriber in _subscribers.Where(x => x.Symbol == symbol))
                {
                    var (open, close) = Bucket(trade.TimeUtc, subscriber.Interval);
                    if (subscriber.LastOpen is { } last && last < open)
                    {
                        var (_, lastClose) = Bucket(last, subscriber.Interval);
                        subscriber.Messages.Writer.TryWrite(KlineEvent(symbol, subscriber.Interval, Candle(list, last, lastClose), true));
                    }

                    subscriber.LastOpen = open;
                    subscriber.Messages.Writer.TryWrite(KlineEvent(symbol, subscriber.Interval, Candle(list, open, close), false));
                }
            }
        }
    }

    /// <summary>How many kline streams of that name ("btcusdt@kline_1m") are open.</summary>
    public int StreamCount(string stream)
    {
        lock (_sync) return _subscribers.Count(x => x.Name == stream);
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private IResult Time()
    {
        return Results.Json(new { serverTime = Milliseconds(DateTime.UtcNow + ClockOffset) });
    }

    private IResult ExchangeInfo()
    {
        lock (_sync)
        {
            return Results.Json(new
            {
                timezone = "UTC",
                serverTime = Milliseconds(DateTime.UtcNow + ClockOffset),
                symbols = _symbols.Select(x => new
                {
                    symbol = x.Name,
                    status = "TRADING",
                    baseAsset = x.BaseAsset,
                    quoteAsset = x.QuoteAsset,
                    filters = new object[]
                    {
                        new { filterType = "PRICE_FILTER", minPrice = Number(x.TickSize), maxPrice = "1000000.00", tickSize = Number(x.TickSize) },
                        new { filterType = "LOT_SIZE", minQty = Number(x.MinQty), maxQty = "9000.00", stepSize = Number(x.MinQty) },
                        new { filterType = "NOTIONAL", minNotional = Number(x.MinNotional) }
                    }
                })
            });
        }
    }

    /// <summary>
    /// The klines of the symbol and interval opening from startTime to endTime (milliseconds, both
    /// inclusive), oldest first, at most limit (500 unless given, 1000 at most) of them: the first
    /// ones from startTime, or the last ones up to endTime when no startTime is given. Only
    /// intervals with trades give a kline.
    /// </summary>
    private IResult Klines(HttpRequest request)
    {
        var symbol = request.Query["symbol"].ToString().ToUpperInvariant();
        var interval = request.Query["interval"].ToString();
        lock (_sync)
        {
            if (!_symbols.Any(x => x.Name == symbol))
                return Error(-1121, "Invalid symbol.");
            if (!Intervals.ContainsKey(interval))
                return Error(-1120, "Invalid interval.");

            var start = TryTime(request.Query["startTime"]);
            var end = TryTime(request.Query["endTime"]);
            var limit = int.TryParse(request.Query["limit"], out var asked) ? Math.Clamp(asked, 1, MaxKlines) : 500;
            var trades = _trades.GetValueOrDefault(symbol) ?? new List<Trade>();
            var klines = trades.GroupBy(x => Bucket(x.TimeUtc, interval))
                .Select(x => new Kline(x.Key.Open, x.Key.Close, x.ToList()))
                .Where(x => (start == null || x.Open >= start) && (end == null || x.Open <= end))
                .OrderBy(x => x.Open)
                .ToList();
            var page = start != null ? klines.Take(limit) : klines.Skip(Math.Max(0, klines.Count - limit));
            return Results.Json(page.Select(x => new object[]
            {
                Milliseconds(x.Open), Number(x.Trades[0].Price), Number(x.Trades.Max(t => t.Price)), Number(x.Trades.Min(t => t.Price)),
                Number(x.Trades[^1].Price), Number(x.Trades.Sum(t => t.Quantity)), Milliseconds(x.Close),
                Number(x.Trades.Sum(t => t.Price * t.Quantity)), x.Trades.Count,
                Number(x.Trades.Where(t => !t.BuyerIsMaker).Sum(t => t.Quantity)),
                Number(x.Trades.Where(t => !t.BuyerIsMaker).Sum(t => t.Price * t.Quantity)), "0"
            }));
        }
    }

    /// <summary>
    /// A raw kline stream ("btcusdt@kline_1m"): open until the client goes or the host stops,
    /// sending the kline events AddTrades makes for it. Other streams, unknown symbols and
    /// intervals are refused with 400 before the socket opens.
    /// </summary>
    private async Task Stream(HttpContext context, string stream)
    {
        var at = stream.IndexOf("@kline_", StringComparison.Ordinal);
        var symbol = at > 0 ? stream[..at].ToUpperInvariant() : "";
        var interval = at > 0 ? stream[(at + "@kline_".Length)..] : "";
        bool known;
        lock (_sync) known = _symbols.Any(x => x.Name == symbol);
        if (!context.WebSockets.IsWebSocketRequest || !known || !Intervals.ContainsKey(interval))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var subscriber = new Subscriber(stream, symbol, interval);
        lock (_sync) _subscribers.Add(subscriber);
        var stopping = CancellationTokenSource.CreateLinkedTokenSource(
            context.RequestAborted, _app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        try
        {
            var closed = ReceiveUntilClosed(socket, stopping.Token);
            while (true)
            {
                var ready = subscriber.Messages.Reader.WaitToReadAsync(stopping.Token).AsTask();
                if (await Task.WhenAny(ready, closed) == closed || !await ready)
                    break;

                while (subscriber.Messages.Reader.TryRead(out var message))
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, stopping.Token);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The client went away or the host is stopping.
        }
        finally
        {
            lock (_sync) _subscribers.Remove(subscriber);
            stopping.Dispose();
        }
    }

    private static async Task ReceiveUntilClosed(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
    }

    private static Kline Candle(List<Trade> trades, DateTime open, DateTime close)
    {
        return new Kline(open, close, trades.Where(x => x.TimeUtc >= open && x.TimeUtc <= close).ToList());
    }

    private static string KlineEvent(string symbol, string interval, Kline kline, bool final)
    {
        var trades = kline.Trades;
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["e"] = "kline",
            ["E"] = Milliseconds(DateTime.UtcNow),
            ["s"] = symbol,
            ["k"] = new Dictionary<string, object>
            {
                ["t"] = Milliseconds(kline.Open), ["T"] = Milliseconds(kline.Close), ["s"] = symbol, ["i"] = interval,
                ["f"] = trades[0].Id, ["L"] = trades[^1].Id,
                ["o"] = Number(trades[0].Price), ["c"] = Number(trades[^1].Price),
                ["h"] = Number(trades.Max(x => x.Price)), ["l"] = Number(trades.Min(x => x.Price)),
                ["v"] = Number(trades.Sum(x => x.Quantity)), ["n"] = trades.Count, ["x"] = final,
                ["q"] = Number(trades.Sum(x => x.Price * x.Quantity)),
                ["V"] = Number(trades.Where(x => !x.BuyerIsMaker).Sum(x => x.Quantity)),
                ["Q"] = Number(trades.Where(x => !x.BuyerIsMaker).Sum(x => x.Price * x.Quantity)), ["B"] = "0"
            }
        });
    }

    /// <summary>
    /// The candle of the interval a time is in, as Binance aligns them: from the Unix epoch for
    /// seconds to days, weeks from Monday, months from the first. Close is the next open less 1 ms.
    /// </summary>
    private static (DateTime Open, DateTime Close) Bucket(DateTime time, string interval)
    {
        DateTime open, next;
        if (interval == "1M")
        {
            open = new DateTime(time.Year, time.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            next = open.AddMonths(1);
        }
        else
        {
            var size = Intervals[interval].Ticks;
            var origin = interval == "1w" ? new DateTime(1970, 1, 5, 0, 0, 0, DateTimeKind.Utc) : Epoch;
            open = new DateTime(origin.Ticks + (time.Ticks - origin.Ticks) / size * size, DateTimeKind.Utc);
            next = open.AddTicks(size);
        }

        return (open, next.AddMilliseconds(-1));
    }

    private static DateTime? TryTime(string? milliseconds)
    {
        return long.TryParse(milliseconds, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Epoch.AddMilliseconds(value)
            : null;
    }

    private static IResult Error(int code, string message)
    {
        return Results.Json(new { code, msg = message }, statusCode: StatusCodes.Status400BadRequest);
    }

    private static long Milliseconds(DateTime time) => (long)(time - Epoch).TotalMilliseconds;

    private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);
}
