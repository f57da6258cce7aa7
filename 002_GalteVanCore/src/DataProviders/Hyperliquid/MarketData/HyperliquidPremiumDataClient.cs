/*
 * Streams level-4 order book data over a WebSocket, optionally with a Bearer authorization header,
 * and raises L4BookUpdated once per complete text message. Subscribed symbols are kept in a
 * case-insensitive set of normalized names, and ConnectAsync replays that set on every new
 * connection. A background receive loop reassembles fragmented frames and passes each message to
 * PublishRawMessage. That method parses leniently, accepting several field names and layouts. A
 * message that is not valid JSON is still published, with its raw text, an empty order list and an
 * empty symbol. DisposeAsync cancels the loop, waits for it to finish and then closes the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Hyperliquid.MarketData;

public sealed class HyperliquidPremiumDataClient : IHyperliquidL4DataClient, IAsyncDisposable
{
    private readonly string _apiKey;
    private readonly string _providerName;
    /// <summary>
    /// Used as a concurrent set: the byte value is ignored, and keys are symbols already passed
    /// through NormalizeSymbol.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _subscriptions =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Uri _webSocketUri;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCancellation;
    private Task? _receiveTask;

    /// <summary>
    /// A blank provider name becomes "Premium". The URL must be absolute, or the Uri constructor
    /// throws.
    /// </summary>
    public HyperliquidPremiumDataClient(string providerName, string webSocketUrl, string? apiKey = null)
    {
        if (string.IsNullOrWhiteSpace(webSocketUrl))
            throw new ArgumentException(
                "Premium WebSocket URL is required for Hyperliquid L4 data.",
                nameof(webSocketUrl));

        _providerName = string.IsNullOrWhiteSpace(providerName) ? "Premium" : providerName.Trim();
        _webSocketUri = new Uri(webSocketUrl.Trim(), UriKind.Absolute);
        _apiKey = apiKey!;
    }

    public event EventHandler<HyperliquidL4BookMessage>? L4BookUpdated;

    /// <summary>
    /// Does nothing while the socket is open. Otherwise it cancels the previous receive token and
    /// replaces the socket. The header has to be set before ConnectAsync. The receive token is
    /// linked to the caller's token, so cancelling that token later also stops the loop.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (_socket?.State == WebSocketState.Open)
            return;

        _receiveCancellation?.Cancel();
        _receiveCancellation?.Dispose();
        _receiveCancellation = null;
        _socket?.Dispose();

        _socket = new ClientWebSocket();
        if (!string.IsNullOrWhiteSpace(_apiKey))
            _socket.Options.SetRequestHeader("Authorization", $"Bearer {_apiKey.Trim()}");

        await _socket.ConnectAsync(_webSocketUri, cancellationToken).ConfigureAwait(false);
        _receiveCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _receiveTask = Task.Run(() => ReceiveLoop(_receiveCancellation.Token), _receiveCancellation.Token);

        // Re-sends every remembered symbol, so subscriptions made while disconnected, or lost with
        // an old socket, are restored.
        foreach (var symbol in _subscriptions.Keys)
            await SendSubscriptionAsync(symbol, "subscribe", cancellationToken).ConfigureAwait(false);
    }

    public async Task SubscribeL4BookAsync(string symbol, CancellationToken cancellationToken = default)
    {
        symbol = NormalizeSymbol(symbol);
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException(
                "Symbol is required for Hyperliquid L4 subscription.",
                nameof(symbol));

        // The symbol is recorded before any connection attempt, so ConnectAsync's replay also
        // covers it.
        _subscriptions[symbol] = 0;
        if (_socket?.State != WebSocketState.Open)
            await ConnectAsync(cancellationToken).ConfigureAwait(false);

        await SendSubscriptionAsync(symbol, "subscribe", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The symbol is removed from the set even when offline, so it is not replayed on the next
    /// connect. Blank symbols are ignored.
    /// </summary>
    public async Task UnsubscribeL4BookAsync(string symbol, CancellationToken cancellationToken = default)
    {
        symbol = NormalizeSymbol(symbol);
        if (string.IsNullOrWhiteSpace(symbol))
            return;

        _subscriptions.TryRemove(symbol, out _);
        if (_socket?.State == WebSocketState.Open)
            await SendSubscriptionAsync(symbol, "unsubscribe", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancelling first lets the pending ReceiveAsync end. The cancellation or socket exception
    /// that this raises from the loop is expected and swallowed before the socket is closed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _receiveCancellation?.Cancel();
        if (_receiveTask is not null)
        {
            try
            {
                await _receiveTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (WebSocketException)
            {
            }
        }

        if (_socket?.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disposed", CancellationToken.None)
                .ConfigureAwait(false);

        _receiveCancellation?.Dispose();
        _socket?.Dispose();
    }

    /// <summary>
    /// Silently skips when the socket is not open; the set still holds the symbol for the next
    /// replay. Sends {"method":method,"subscription":{"type":"l4Book","coin":symbol}}.
    /// </summary>
    private async Task SendSubscriptionAsync(string symbol, string method, CancellationToken cancellationToken)
    {
        if (_socket?.State != WebSocketState.Open)
            return;

        var payload = new JObject
        {
            ["method"] = method,
            ["subscription"] = new JObject
            {
                ["type"] = "l4Book",
                ["coin"] = symbol
            }
        };

        var bytes = Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
        await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task ReceiveLoop(CancellationToken cancellationToken)
    {
        // Messages larger than the 8192-byte buffer arrive in several frames. They are collected
        // in a MemoryStream until EndOfMessage, then decoded once as UTF-8.
        var buffer = new byte[8192];

        while (!cancellationToken.IsCancellationRequested && _socket?.State == WebSocketState.Open)
        {
            using var stream = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                // A close frame ends the loop without publishing whatever partial message was
                // collected.
                if (result.MessageType == WebSocketMessageType.Close)
                    return;

                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var raw = Encoding.UTF8.GetString(stream.ToArray());
            PublishRawMessage(raw);
        }
    }

    private void PublishRawMessage(string rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
            return;

        var receivedAt = DateTime.UtcNow;
        var symbol = TryReadSymbol(rawJson);
        IReadOnlyList<HyperliquidL4Order> orders = Array.Empty<HyperliquidL4Order>();
        // This text-search fallback matches any occurrence of "snapshot", so the key
        // "isSnapshot":false matches too. An explicit isSnapshot field overrides it when the JSON
        // parses.
        var isSnapshot = rawJson.IndexOf("snapshot", StringComparison.OrdinalIgnoreCase) >= 0;

        try
        {
            var root = JObject.Parse(rawJson);
            // Accepts both shapes: the book wrapped in a "data" object, or the fields at the top
            // level.
            var data = root["data"] as JObject ?? root;
            symbol = TryReadSymbol(root, data);
            orders = ParseOrders(data, symbol, receivedAt);
            // Precedence is data.isSnapshot, then root.isSnapshot, then the text search.
            isSnapshot = ReadBool(data, "isSnapshot") ?? ReadBool(root, "isSnapshot") ?? isSnapshot;
        }
        catch (JsonException)
        {
        }

        var message = new HyperliquidL4BookMessage
        {
            Provider = _providerName,
            ReceivedAt = receivedAt,
            RawJson = rawJson,
            Symbol = symbol,
            IsSnapshot = isSnapshot,
            Orders = orders
        };

        L4BookUpdated?.Invoke(this, message);
    }

    /// <summary>
    /// Returns an empty string when the text is not a JSON object, which becomes the symbol of an
    /// unparseable message.
    /// </summary>
    private static string TryReadSymbol(string rawJson)
    {
        try
        {
            var root = JObject.Parse(rawJson);
            return TryReadSymbol(root, root["data"] as JObject);
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Checked in order: data.coin, data.symbol, root.coin, root.symbol, then an empty string.
    /// </summary>
    private static string TryReadSymbol(JObject? json, JObject? data)
    {
        return data?["coin"]?.ToString()
            ?? data?["symbol"]?.ToString()
            ?? json?["coin"]?.ToString()
            ?? json?["symbol"]?.ToString()
            ?? string.Empty;
    }

    /// <summary>
    /// All layouts found are appended into one list: "orders" with no side, "bids" and "asks", and
    /// "levels", where index 0 counts as bids and index 1 as asks.
    /// </summary>
    private static IReadOnlyList<HyperliquidL4Order> ParseOrders(
        JObject? data,
        string symbol,
        DateTime receivedAt)
    {
        var orders = new List<HyperliquidL4Order>();
        if (data is null)
            return orders;

        AppendOrders(orders, data["orders"], symbol, null, receivedAt);
        AppendOrders(orders, data["bids"], symbol, "bid", receivedAt);
        AppendOrders(orders, data["asks"], symbol, "ask", receivedAt);

        if (data["levels"] is JArray levels)
        {
            if (levels.Count > 0)
                AppendOrders(orders, levels[0], symbol, "bid", receivedAt);

            if (levels.Count > 1)
                AppendOrders(orders, levels[1], symbol, "ask", receivedAt);
        }

        return orders;
    }

    /// <summary>
    /// Recursive walk. An array recurses into each element with the same side. An object whose
    /// "orders" is an array or object recurses into it, taking the object's own "side" when the
    /// caller gave none. Any other object is read as one order.
    /// </summary>
    private static void AppendOrders(
        List<HyperliquidL4Order> orders,
        JToken? source,
        string symbol,
        string? side,
        DateTime receivedAt)
    {
        if (orders is null || source is null || source.Type == JTokenType.Null)
            return;

        if (source is JArray array)
        {
            foreach (var item in array)
                AppendOrders(orders, item, symbol, side, receivedAt);

            return;
        }

        if (source is not JObject obj)
            return;

        // A numeric "orders" value skips this branch and is read below as the order count instead.
        if (obj["orders"] is JToken nested && nested.Type is JTokenType.Array or JTokenType.Object)
        {
            AppendOrders(orders, nested, symbol, side ?? ReadString(obj, "side"), receivedAt);
            return;
        }

        var price = ReadDecimal(obj, "px") ?? ReadDecimal(obj, "price");
        var size = ReadDecimal(obj, "sz") ?? ReadDecimal(obj, "size") ?? ReadDecimal(obj, "quantity");
        // An entry is dropped when its price or size is missing or unparseable, or when its size
        // is zero or negative. For example, {"px":"100.5","sz":"2","n":3} under levels[0] becomes
        // a bid at 100.5, size 2, count 3, timestamped at receipt.
        if (price is null || size is null || size <= 0)
            return;

        orders.Add(new HyperliquidL4Order
        {
            Symbol = ReadString(obj, "coin") ?? ReadString(obj, "symbol") ?? symbol,
            Side = ReadString(obj, "side") ?? side,
            OrderId = ReadString(obj, "oid") ?? ReadString(obj, "orderId") ?? ReadString(obj, "id"),
            UserAddress = ReadString(obj, "user") ?? ReadString(obj, "userAddress") ?? ReadString(obj, "address"),
            Price = price.Value,
            Size = size.Value,
            OrderCount = ReadInt(obj, "n") ?? ReadInt(obj, "orders") ?? 0,
            Timestamp = ReadDateTime(obj, "time") ?? ReadDateTime(obj, "timestamp") ?? receivedAt
        });
    }

    /// <summary>
    /// A JSON null and a missing property both give null, so the ?? chains at the call sites fall
    /// through to the next name.
    /// </summary>
    private static string? ReadString(JObject? obj, string propertyName)
    {
        var token = obj?[propertyName];
        return token is null || token.Type == JTokenType.Null ? null : token.ToString();
    }

    /// <summary>
    /// Parsed with NumberStyles.Any and the invariant culture, so both quoted strings like "100.5"
    /// and bare numbers work; anything else gives null.
    /// </summary>
    private static decimal? ReadDecimal(JObject? obj, string propertyName)
    {
        return decimal.TryParse(
            ReadString(obj, propertyName),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }

    private static int? ReadInt(JObject? obj, string propertyName)
    {
        return int.TryParse(
            ReadString(obj, propertyName),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }

    private static bool? ReadBool(JObject? obj, string propertyName)
    {
        var token = obj?[propertyName];
        if (token is null || token.Type == JTokenType.Null)
            return null;

        if (token.Type == JTokenType.Boolean)
            return token.Value<bool>();

        return bool.TryParse(token.ToString(), out var value) ? value : null;
    }

    /// <summary>
    /// A JSON date token is converted to UTC. An integer is taken as Unix milliseconds. Other text,
    /// including milliseconds outside DateTimeOffset's range, is parsed as a date string and
    /// treated as UTC when it has no offset. Failure gives null, and the caller then uses the
    /// receive time.
    /// </summary>
    private static DateTime? ReadDateTime(JObject? obj, string propertyName)
    {
        var token = obj?[propertyName];
        if (token is null || token.Type == JTokenType.Null)
            return null;

        if (token.Type == JTokenType.Date)
            return token.Value<DateTime>().ToUniversalTime();

        if (long.TryParse(
            token.ToString(),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var unixMilliseconds))
        {
            try
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        return DateTime.TryParse(
            token.ToString(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Null becomes an empty string; for example, " eth " becomes "ETH", matching how keys are
    /// stored in the subscription set.
    /// </summary>
    private static string NormalizeSymbol(string? symbol)
    {
        return (symbol ?? string.Empty).Trim().ToUpperInvariant();
    }
}
