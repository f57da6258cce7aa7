/*
 * Every call is built from one base path, the gateway connection id, plus a suffix, and goes
 * through one HttpClient. Reads use GetBodyAsync, which throws on any non-success status and
 * deserializes with the shared BaseEndpoints settings. Mutations post to the command path joined
 * with an action suffix. Their reply goes through ReadMutationResult, and when the reply does not
 * prove itself, the HTTP status decides through KucoinGatewayMutationResultPolicy. GetCommandAsync
 * re-reads a command by the same id, so a caller can settle an unknown outcome later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// The OAuth-mode private transport: every read and mutation goes to the GalteVan KuCoin gateway
/// (KucoinGatewayEndpoint) under the linked connection's id; the gateway signs for KuCoin.
/// Redirects are not followed. A mutation answer counts only when its body echoes the command id;
/// a body that cannot be read is judged by the HTTP status alone, and a mutation that got no
/// answer at all is reported as an unknown outcome, never as a failure.
/// </summary>
public sealed class KucoinGatewayTransport : IKucoinPrivateTransport, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _connectionPath;

    public KucoinGatewayTransport(KucoinConnectionOptions options)
    {
        // A null options object and a blank id both fail here, before any HttpClient is created.
        if (string.IsNullOrWhiteSpace(options?.GatewayConnectionId))
            throw new InvalidOperationException("A linked KuCoin gateway connection id is required.");

        // The 30 s timeout applies to each request. A timeout surfaces as TaskCanceledException,
        // which MutateAsync turns into an unknown outcome.
        _httpClient = new HttpClient(KucoinGatewayHttpSecurity.CreateNoRedirectHandler())
        {
            BaseAddress = KucoinGatewayEndpoint.ResolveBaseUri(),
            Timeout = TimeSpan.FromSeconds(30)
        };
        // The id is trimmed and escaped once, and every request path starts from this string.
        _connectionPath = "v1/kucoin/connections/" + Uri.EscapeDataString(options.GatewayConnectionId.Trim());
    }

    /// <summary>
    /// An empty suffix reads the connection resource itself.
    /// </summary>
    public Task<KucoinGatewayConnection> GetConnectionAsync(CancellationToken cancellationToken = default)
        => GetAsync<KucoinGatewayConnection>(string.Empty, cancellationToken);

    public Task<KucoinGatewayCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
        => GetAsync<KucoinGatewayCapabilities>("/capabilities", cancellationToken);

    /// <summary>
    /// Any market type other than Futures is sent as "spot", as Market() shows.
    /// </summary>
    public Task<IReadOnlyList<KucoinGatewayAccount>> GetAccountsAsync(KucoinMarketType marketType, CancellationToken cancellationToken = default)
        => GetListAsync<KucoinGatewayAccount>("/accounts?market=" + Market(marketType), cancellationToken);

    public Task<IReadOnlyList<KucoinGatewayPosition>> GetPositionsAsync(CancellationToken cancellationToken = default)
        => GetListAsync<KucoinGatewayPosition>("/positions", cancellationToken);

    public Task<KucoinGatewayFuturesPositionMode> GetFuturesPositionModeAsync(CancellationToken cancellationToken = default)
        => GetAsync<KucoinGatewayFuturesPositionMode>("/futures/position-mode", cancellationToken);

    public Task<IReadOnlyList<KucoinGatewayOpenOrder>> GetOpenOrdersAsync(KucoinMarketType marketType, CancellationToken cancellationToken = default)
        => GetListAsync<KucoinGatewayOpenOrder>("/orders/open?market=" + Market(marketType), cancellationToken);

    /// <summary>
    /// A null order id or symbol becomes an empty escaped value rather than throwing. isStop is
    /// written as lowercase true or false.
    /// </summary>
    public Task<KucoinGatewayOpenOrder> GetOrderAsync(KucoinMarketType marketType, string orderId, string symbol, bool isStop, CancellationToken cancellationToken = default)
        => GetAsync<KucoinGatewayOpenOrder>(
            $"/orders/{Uri.EscapeDataString(orderId ?? string.Empty)}?market={Market(marketType)}&symbol={Uri.EscapeDataString(symbol ?? string.Empty)}&isStop={(isStop ? "true" : "false")}",
            cancellationToken);

    public Task<IReadOnlyList<KucoinGatewayFill>> GetFillsAsync(KucoinMarketType marketType, CancellationToken cancellationToken = default)
        => GetListAsync<KucoinGatewayFill>("/fills?market=" + Market(marketType), cancellationToken);

    public Task<KucoinGatewayMutationResult> SubmitFuturesOrderAsync(string commandId, KucoinGatewayFuturesOrderRequest request, CancellationToken cancellationToken = default)
    {
        // Validate runs before the command id is checked and before anything is sent.
        request.Validate();
        return MutateAsync(commandId, "/futures-orders", request, request.ClientOid, cancellationToken);
    }

    public Task<KucoinGatewayMutationResult> SubmitSpotOrderAsync(string commandId, KucoinGatewaySpotOrderRequest request, CancellationToken cancellationToken = default)
    {
        request.Validate();
        return MutateAsync(commandId, "/spot-orders", request, request.ClientOid, cancellationToken);
    }

    public Task<KucoinGatewayMutationResult> ReplaceSpotOrderAsync(string commandId, string orderId, KucoinGatewaySpotReplaceRequest request, CancellationToken cancellationToken = default)
    {
        request.Validate();
        return MutateAsync(commandId, $"/spot-orders/{Uri.EscapeDataString(orderId)}/replace", request, request.ClientOid, cancellationToken);
    }

    /// <summary>
    /// A cancel carries no client order id, so the result's clientOid comes only from the gateway
    /// body.
    /// </summary>
    public Task<KucoinGatewayMutationResult> CancelOrderAsync(string commandId, KucoinGatewayCancelOrderRequest request, CancellationToken cancellationToken = default)
        => MutateAsync(commandId, $"/orders/{Uri.EscapeDataString(request.OrderId ?? string.Empty)}/cancel", request.ToWireRequest(), null, cancellationToken);

    /// <summary>
    /// A non-success status throws from GetBodyAsync. A success body that does not echo the id
    /// comes back as an unknown outcome with no command id.
    /// </summary>
    public async Task<KucoinGatewayMutationResult> GetCommandAsync(string commandId, CancellationToken cancellationToken = default)
    {
        var body = await GetBodyAsync(CommandPath(commandId), cancellationToken).ConfigureAwait(false);
        return ReadMutationResult(body, commandId, null);
    }

    public void Dispose() => _httpClient.Dispose();

    private static string Market(KucoinMarketType marketType) => marketType == KucoinMarketType.Futures ? "futures" : "spot";

    /// <summary>
    /// A blank command id throws here, before any request is made. A mutation with no id therefore
    /// fails loudly instead of being reported as an unknown outcome.
    /// </summary>
    private string CommandPath(string commandId)
    {
        if (string.IsNullOrWhiteSpace(commandId))
            throw new ArgumentException("A gateway command id is required.", nameof(commandId));
        return "/commands/" + Uri.EscapeDataString(commandId.Trim());
    }

    /// <summary>
    /// A body of JSON null deserializes to null. GetListAsync turns that into an empty list, but
    /// single-object reads return null.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
        => JsonConvert.DeserializeObject<T>(await GetBodyAsync(path, cancellationToken).ConfigureAwait(false), BaseEndpoints.Settings);

    private async Task<IReadOnlyList<T>> GetListAsync<T>(string path, CancellationToken cancellationToken)
        => await GetAsync<List<T>>(path, cancellationToken).ConfigureAwait(false) ?? new List<T>();

    private async Task<string> GetBodyAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(_connectionPath + path, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so the exception message can include the
        // gateway's error text.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"KuCoin gateway HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);
        return body;
    }

    /// <summary>
    /// Posts one command. The command id is in the path, so the gateway can refuse a replay of a
    /// command it already holds.
    /// </summary>
    private async Task<KucoinGatewayMutationResult> MutateAsync(string commandId, string path, object body, string clientOid, CancellationToken cancellationToken)
    {
        // This is computed outside the try block so an invalid id throws instead of being caught
        // as a transport failure.
        var commandPath = CommandPath(commandId);
        HttpResponseMessage response;
        try
        {
            using var content = new StringContent(JsonConvert.SerializeObject(body, BaseEndpoints.Settings), Encoding.UTF8, "application/json");
            response = await _httpClient.PostAsync(_connectionPath + commandPath + path, content, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return KucoinGatewayMutationResultPolicy.OutcomeUnknown("KuCoin gateway did not answer the command: " + exception.Message);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var result = ReadMutationResult(text, commandId, clientOid);
            // A parsed, echoed answer wins, including an echoed unknown status. Only an answer
            // with no echo falls back to judging by the HTTP status code.
            return result.Status != KucoinGatewayMutationStatus.OutcomeUnknown || result.CommandId != null
                ? result
                : KucoinGatewayMutationResultPolicy.FromUnprovenHttpResponse((int)response.StatusCode, $"KuCoin gateway HTTP {(int)response.StatusCode}: {text}");
        }
    }

    /// <summary>
    /// A body that echoes the command id is authoritative; anything else reads as an unknown
    /// outcome without a command id.
    /// </summary>
    private static KucoinGatewayMutationResult ReadMutationResult(string text, string commandId, string clientOid)
    {
        JObject body = null;
        try
        {
            // A blank body and malformed JSON both leave body null. Both then end as an unknown
            // outcome below.
            body = string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text);
        }
        catch (JsonReaderException)
        {
        }

        var echoedCommandId = body?["commandId"]?.ToString();
        // The ids are compared trimmed and ordinal: an echo of " abc " matches "abc", but "ABC"
        // does not.
        if (body == null || !string.Equals(echoedCommandId?.Trim(), commandId?.Trim(), StringComparison.Ordinal))
            return KucoinGatewayMutationResultPolicy.OutcomeUnknown("KuCoin gateway answer did not carry the command.");

        return KucoinGatewayMutationResultPolicy.FromAuthoritativeServerResponse(
            echoedCommandId,
            body["clientOid"]?.ToString() ?? clientOid,
            body["status"]?.ToString(),
            body["providerOrderId"]?.ToString(),
            bool.TryParse(body["reconciliationRequired"]?.ToString(), out var required) && required,
            body["message"]?.ToString());
    }
}
