/*
 * Holds the request, response and policy types for a KuCoin gateway client, all stateless apart
 * from reading environment variables when resolving the base address. The base address stays on
 * production unless an override flag is set; when it is set, the override URL is parsed and
 * restricted before use. Mutation requests validate themselves, and the cancellation request runs
 * its own validation before producing its wire body. Response classification treats anything short
 * of a clear rejection as needing reconciliation. Separate static checks pin OAuth authorize URLs
 * to one host and path, and decide whether candle series have interior or edge gaps beyond a
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// Resolves the gateway base address. A development override is honored only when it is explicitly
/// enabled through environment variables; otherwise the production address is used.
/// A plaintext gateway connection is accepted only for an explicit loopback origin.
/// </summary>
public static class KucoinGatewayEndpoint
{
    public const string ProductionBaseUrl = "https://kucoin-gateway.example/";
    public const string DevelopmentOverrideEnabledEnvironmentVariable = "GALTEVAN_KUCOIN_GATEWAY_ENABLE_DEV_OVERRIDE";
    public const string DevelopmentUrlEnvironmentVariable = "GALTEVAN_KUCOIN_GATEWAY_DEV_URL";

    /// <summary>
    /// Reads the flag first and the URL only after it, so an unset or unrecognised flag returns
    /// production without reading the URL at all. An enabled flag with a missing or blank URL
    /// throws instead of falling back to production.
    /// </summary>
    public static Uri ResolveBaseUri()
    {
        string overrideEnabled = ReadEnvironment(DevelopmentOverrideEnabledEnvironmentVariable);
        // The flag is on only for "true" in any letter case or for exactly "1". "TRUE" enables it,
        // while " true" with spaces, "yes" or a null value keep production.
        if (!string.Equals(overrideEnabled, "true", StringComparison.OrdinalIgnoreCase) && overrideEnabled != "1")
            return new Uri(ProductionBaseUrl, UriKind.Absolute);

        string overrideUrl = ReadEnvironment(DevelopmentUrlEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(overrideUrl))
            throw new InvalidOperationException(
                $"{DevelopmentUrlEnvironmentVariable} must be set when the KuCoin gateway development override is enabled.");

        return ValidateDevelopmentOverride(overrideUrl);
    }

    /// <summary>
    /// Checks run in order: the value must be an absolute http or https URL, then it must have no
    /// user info, then plain http is allowed only when the host is loopback. For example, an http
    /// URL to localhost with path /api passes and comes back with path /api/, while plain http to
    /// any non-loopback host throws.
    /// </summary>
    internal static Uri ValidateDevelopmentOverride(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("The KuCoin gateway development URL must be an absolute HTTP(S) URL.");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("The KuCoin gateway development URL cannot contain user information.");

        if (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && !uri.IsLoopback)
            throw new InvalidOperationException("Plain HTTP is permitted only for an explicit loopback KuCoin gateway development override.");

        // The trailing slash matters because resolving a relative path against a base whose path
        // lacks one replaces the last segment instead of appending to it.
        return new UriBuilder(uri) { Path = EnsureTrailingSlash(uri.AbsolutePath) }.Uri;
    }

    private static string EnsureTrailingSlash(string path)
    {
        string value = string.IsNullOrWhiteSpace(path) ? "/" : path;
        return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
    }

    /// <summary>
    /// Looks in the user scope, then the process scope, then the machine scope, and the first
    /// non-null value wins.
    /// </summary>
    private static string? ReadEnvironment(string name) =>
        Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User) ??
        Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process) ??
        Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
}

/// <summary>
/// A KuCoin Spot replacement request carries the provider symbol, the original client OID
/// and the replacement price/size.
/// </summary>
public sealed class KucoinGatewaySpotReplaceRequest
{
    public string Symbol { get; init; } = null!;
    public string ClientOid { get; init; } = null!;
    /// <summary>Positive fixed-point replacement price.</summary>
    public string NewPrice { get; init; } = null!;
    /// <summary>Positive fixed-point replacement size.</summary>
    public string NewSize { get; init; } = null!;

    /// <summary>
    /// Checks run in declaration order and the method throws on the first failure. Price and size
    /// are not trimmed, so surrounding spaces fail the fixed-point test.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Symbol))
            throw new InvalidOperationException("A provider symbol is required for KuCoin Spot replacement.");
        if (string.IsNullOrWhiteSpace(ClientOid))
            throw new InvalidOperationException("The original clientOid is required for KuCoin Spot replacement.");
        if (!IsPositiveFixedPoint(NewPrice))
            throw new InvalidOperationException("A positive fixed-point replacement price is required for KuCoin Spot replacement.");
        if (!IsPositiveFixedPoint(NewSize))
            throw new InvalidOperationException("A positive fixed-point replacement size is required for KuCoin Spot replacement.");
    }

    /// <summary>
    /// Accepts only plain unsigned decimals with at most one dot, at least one digit, no leading or
    /// trailing dot and no whitespace, and whose value is above zero. "1.50" passes. "0.00" has
    /// digits but parses to zero, so it fails. ".5", "5.", "-1", "1e3" and "1.2.3" are rejected by
    /// the character and dot checks; a second dot reaches the range test and fails because '.'
    /// sorts before '0'.
    /// </summary>
    private static bool IsPositiveFixedPoint(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        bool sawDot = false;
        int digits = 0;
        foreach (char c in value)
        {
            if (c == '.' && !sawDot)
                sawDot = true;
            else if (c is < '0' or > '9')
                return false;
            else
                digits++;
        }

        // The parse uses the invariant culture and allows only a decimal point, so the result does
        // not depend on the machine's locale.
        return digits > 0
            && value[0] != '.'
            && value[^1] != '.'
            && decimal.TryParse(
                value,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal parsed)
            && parsed > 0m;
    }
}

public sealed class KucoinGatewayCancelOrderRequest
{
    public string OrderId { get; init; } = null!;
    public KucoinMarketType MarketType { get; init; } = KucoinMarketType.Spot;
    public string? Symbol { get; init; }
    public bool IsStop { get; init; }

    /// <summary>
    /// The order id is always required. A symbol is required only for a regular Spot cancel, so
    /// Futures cancels and Spot stop-order cancels may omit it.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(OrderId))
            throw new InvalidOperationException("A provider order id is required for KuCoin gateway cancellation.");

        if (MarketType == KucoinMarketType.Spot && !IsStop && string.IsNullOrWhiteSpace(Symbol))
            throw new InvalidOperationException("A provider symbol is required for a regular KuCoin Spot gateway cancellation.");
    }

    /// <summary>
    /// Validates first, so an invalid request throws here instead of producing a wire body. Any
    /// market type other than Futures is sent as "spot". A blank symbol is sent as null and a
    /// non-blank one is trimmed.
    /// </summary>
    public KucoinGatewayCancelOrderWireRequest ToWireRequest()
    {
        Validate();
        return new KucoinGatewayCancelOrderWireRequest
        {
            Market = MarketType == KucoinMarketType.Futures ? "futures" : "spot",
            Symbol = string.IsNullOrWhiteSpace(Symbol) ? null : Symbol.Trim(),
            IsStop = IsStop
        };
    }
}

public sealed class KucoinGatewayCancelOrderWireRequest
{
    public string Market { get; init; } = null!;
    public string? Symbol { get; init; }
    public bool IsStop { get; init; }
}

public sealed class KucoinGatewayMutationResult
{
    public string? CommandId { get; init; }
    public string? ClientOid { get; init; }
    public KucoinGatewayMutationStatus Status { get; init; }
    public string? ProviderOrderId { get; init; }
    public bool ReconciliationRequired { get; init; }
    public string Message { get; init; } = null!;
}

/// <summary>
/// Maps gateway responses to mutation results. Outcomes that are not a clean rejection
/// remain reconciliation-required.
/// </summary>
public static class KucoinGatewayMutationResultPolicy
{
    /// <summary>
    /// A status text that is null or unrecognised becomes OutcomeUnknown instead of failing.
    /// Reconciliation is forced on for Accepted and OutcomeUnknown whatever the server flag says,
    /// so the server's false value survives only for other statuses. Blank ids become null and a
    /// null message becomes an empty string.
    /// </summary>
    public static KucoinGatewayMutationResult FromAuthoritativeServerResponse(
        string? commandId,
        string? clientOid,
        string statusText,
        string? providerOrderId,
        bool reconciliationRequired,
        string? message)
    {
        if (!Enum.TryParse<KucoinGatewayMutationStatus>(statusText, ignoreCase: true, out var status))
            status = KucoinGatewayMutationStatus.OutcomeUnknown;

        return new KucoinGatewayMutationResult
        {
            CommandId = string.IsNullOrWhiteSpace(commandId) ? null : commandId,
            ClientOid = string.IsNullOrWhiteSpace(clientOid) ? null : clientOid,
            Status = status,
            ProviderOrderId = string.IsNullOrWhiteSpace(providerOrderId) ? null : providerOrderId,
            ReconciliationRequired = reconciliationRequired ||
                status is KucoinGatewayMutationStatus.Accepted or KucoinGatewayMutationStatus.OutcomeUnknown,
            Message = message ?? string.Empty
        };
    }

    /// <summary>
    /// Classifies by HTTP status alone. 409, 423 and 503 give Accepted; 503 is matched here before
    /// the 5xx range is tested. Other 5xx codes and any 2xx give OutcomeUnknown. Everything else,
    /// including 3xx and other 4xx, gives Rejected. For example, 404 yields Rejected with no
    /// reconciliation, while 200 yields OutcomeUnknown with reconciliation required.
    /// </summary>
    public static KucoinGatewayMutationResult FromUnprovenHttpResponse(int statusCode, string? message)
    {
        var status =
            statusCode is 409 or 423 or 503
                ? KucoinGatewayMutationStatus.Accepted
                : statusCode >= 500 || statusCode is >= 200 and <= 299
                    ? KucoinGatewayMutationStatus.OutcomeUnknown
                    : KucoinGatewayMutationStatus.Rejected;

        return new KucoinGatewayMutationResult
        {
            Status = status,
            ReconciliationRequired = status != KucoinGatewayMutationStatus.Rejected,
            Message = message ?? string.Empty
        };
    }

    public static KucoinGatewayMutationResult OutcomeUnknown(string? message) =>
        new()
        {
            Status = KucoinGatewayMutationStatus.OutcomeUnknown,
            ReconciliationRequired = true,
            Message = message ?? string.Empty
        };
}

public sealed class KucoinGatewayFuturesPositionMode
{
    public int? PositionMode { get; init; }
}

/// <summary>
/// Read-only KuCoin balance row. Monetary values use decimal columns.
/// </summary>
public sealed class KucoinGatewayAccount
{
    public string? Market { get; init; }
    public string AccountId { get; init; } = null!;
    public string AccountType { get; init; } = null!;
    public string Currency { get; init; } = null!;
    public string? SettlementCurrency { get; init; }
    public decimal Balance { get; init; }
    public decimal AvailableBalance { get; init; }
    public decimal? RealizedPnl { get; init; }
    public decimal? UnrealizedPnl { get; init; }
}

/// <summary>
/// Read-only KuCoin Futures position.
/// </summary>
public sealed class KucoinGatewayPosition
{
    public string AccountId { get; init; } = null!;
    public string Symbol { get; init; } = null!;
    public string? SettlementCurrency { get; init; }
    public string PositionSide { get; init; } = null!;
    public string MarginMode { get; init; } = null!;
    public decimal Leverage { get; init; }
    public decimal Quantity { get; init; }
    public decimal EntryPrice { get; init; }
    public decimal MarkPrice { get; init; }
    public decimal UnrealizedPnl { get; init; }
}

/// <summary>
/// Read-only open-order projection.
/// </summary>
public sealed class KucoinGatewayOpenOrder
{
    public string Market { get; init; } = null!;
    public string OrderId { get; init; } = null!;
    public string? ClientOid { get; init; }
    public string Symbol { get; init; } = null!;
    public string Side { get; init; } = null!;
    public string Type { get; init; } = null!;
    public bool IsStop { get; init; }
    public string? StopDirection { get; init; }
    public string? StopPriceType { get; init; }
    public decimal? StopPrice { get; init; }
    public decimal? Price { get; init; }
    public decimal Size { get; init; }
    public decimal FilledSize { get; init; }
    public string Status { get; init; } = null!;
    public bool IsActive { get; init; }
    public string? MarginMode { get; init; }
    public decimal? Leverage { get; init; }
    public string? PositionSide { get; init; }
    public bool ReduceOnly { get; init; }
    public string? TimeInForce { get; init; }
    public string AccountId { get; init; } = null!;
    public string? SettlementCurrency { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
}

/// <summary>
/// Read-only confirmed trade fill with the provider's fee facts.
/// </summary>
public sealed class KucoinGatewayFill
{
    public string Market { get; init; } = null!;
    public string TradeId { get; init; } = null!;
    public string OrderId { get; init; } = null!;
    public string? ClientOid { get; init; }
    public string Symbol { get; init; } = null!;
    public string AccountId { get; init; } = null!;
    public string? SettlementCurrency { get; init; }
    public string Side { get; init; } = null!;
    public decimal Price { get; init; }
    public decimal Size { get; init; }
    public decimal Fee { get; init; }
    public string? FeeCurrency { get; init; }
    public string? MarginMode { get; init; }
    public string? PositionSide { get; init; }
    public DateTimeOffset ExecutedAtUtc { get; init; }
}

/// <summary>
/// OAuth connection metadata.
/// </summary>
public sealed class KucoinGatewayConnection
{
    public string ConnectionId { get; init; } = null!;
    public string Name { get; init; } = null!;
    public string Status { get; init; } = null!;
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty array, so the list can be enumerated without a null check when it was
    /// never set.
    /// </summary>
    public IReadOnlyList<string> GrantedPermissions { get; init; } = Array.Empty<string>();
}

public sealed class KucoinGatewayCapabilities
{
    public bool OAuthAvailable { get; init; }
    public bool ExecutionEnabled { get; init; }
    public bool PrivateReadsEnabled { get; init; }
    public string? ProviderMode { get; init; }
    public string? TradingApiMode { get; init; }
    public IReadOnlyList<string> SupportedPermissions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SupportedMarkets { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Non-authorizing gateway-capability projection.
/// </summary>
public sealed record KucoinGatewayCapabilityEvaluation(
    bool ConnectionUsable,
    KucoinPrivateCapabilities PrivateCapabilities,
    KucoinBrokerAuthStatus BrokerAuthStatus,
    IReadOnlyList<string> GrantedPermissions,
    string Message)
{
    /// <summary>
    /// Builds a result with no capabilities and no permissions. The auth status defaults to Failed,
    /// and a null message becomes an empty string.
    /// </summary>
    public static KucoinGatewayCapabilityEvaluation Unusable(string message, KucoinBrokerAuthStatus status = KucoinBrokerAuthStatus.Failed) => new(false, KucoinPrivateCapabilities.None, status, Array.Empty<string>(), message ?? string.Empty);
}

/// <summary>
/// Pins user-authorization to the exact KuCoin OAuth host and path so a tampered gateway
/// response cannot turn OAuth completion into an arbitrary browser launch.
/// </summary>
public static class KucoinAuthorizeUrlValidator
{
    public const string AuthorizeHost = "www.kucoin.com";

    /// <summary>
    /// Returns true only for an absolute https URL that meets every condition: the host matches
    /// case-insensitively, the path is exactly /oauth in that letter case with no trailing slash,
    /// the port is the default or 443, and there is no user info. The query string is not
    /// inspected. On failure the out value stays null.
    /// </summary>
    public static bool TryValidate(string? value, out Uri? authorizeUri)
    {
        authorizeUri = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, AuthorizeHost, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.AbsolutePath, "/oauth", StringComparison.Ordinal) ||
            (!uri.IsDefaultPort && uri.Port != 443) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        authorizeUri = uri;
        return true;
    }
}

public static class KucoinGatewayHttpSecurity
{
    /// <summary>
    /// With automatic redirects off, a 3xx response reaches the caller as it is instead of being
    /// followed elsewhere. The caller owns the returned handler and disposes it.
    /// </summary>
    public static HttpClientHandler CreateNoRedirectHandler() => new() { AllowAutoRedirect = false };
}

/// <summary>
/// Detects materially missing intervals in historical candle responses. The tolerance is a tenth
/// of the interval, but at least 100 ms.
/// </summary>
public static class KucoinHistoricalGapPolicy
{
    /// <summary>
    /// Default timestamps are dropped, duplicates are removed and the rest are sorted, so input
    /// order does not matter and repeated candles do not count as gaps. A null sequence, a
    /// non-positive interval or fewer than two distinct times return false.
    /// </summary>
    public static bool HasMaterialInteriorGap(
        IEnumerable<DateTime> candleOpenTimes,
        TimeSpan interval)
    {
        if (candleOpenTimes is null || interval <= TimeSpan.Zero)
            return false;

        var times = candleOpenTimes
            .Where(time => time != default)
            .Distinct()
            .OrderBy(time => time)
            .ToList();

        for (int i = 1; i < times.Count; i++)
        {
            if (IsMaterialInteriorGap(times[i - 1], times[i], interval))
                return true;
        }

        return false;
    }

    public static bool IsMaterialInteriorGap(
        DateTime previousOpen,
        DateTime currentOpen,
        TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero || currentOpen <= previousOpen)
            return false;

        // With a one-minute interval the tolerance is max(100 ms, 6 s) = 6 s and the limit is 2
        // min 6 s. Opens two minutes apart (one missing candle) pass, while opens three minutes
        // apart are a material gap. For a 500 ms interval a tenth is 50 ms, so the 100 ms floor
        // applies instead.
        long toleranceTicks = Math.Max(TimeSpan.FromMilliseconds(100).Ticks, interval.Ticks / 10L);
        long maximumContiguousTicks = AddTicksClamped(MultiplyTicksClamped(interval.Ticks, 2), toleranceTicks);
        return (currentOpen - previousOpen).Ticks > maximumContiguousTicks;
    }

    public static bool HasMaterialCoverageGap(
        DateTime requestedStart,
        DateTime requestedEnd,
        DateTime firstOpen,
        DateTime lastClose,
        TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero || requestedEnd <= requestedStart ||
            firstOpen == default || lastClose == default)
        {
            return false;
        }

        // Each end may fall short by one interval plus the tolerance. For one-minute candles, a
        // first open 70 s after the requested start exceeds 66 s and counts as a gap, while 60 s
        // does not. Data that runs past either end counts as zero distance, not a negative one.
        long toleranceTicks = Math.Max(TimeSpan.FromMilliseconds(100).Ticks, interval.Ticks / 10L);
        long maximumEndpointTicks = AddTicksClamped(interval.Ticks, toleranceTicks);
        long leadingTicks = firstOpen > requestedStart ? (firstOpen - requestedStart).Ticks : 0L;
        long trailingTicks = requestedEnd > lastClose ? (requestedEnd - lastClose).Ticks : 0L;
        return leadingTicks > maximumEndpointTicks || trailingTicks > maximumEndpointTicks;
    }

    /// <summary>
    /// Saturates at long.MaxValue instead of wrapping. A huge interval therefore yields the largest
    /// limit, so no gap is reported, instead of a negative limit that would flag every pair.
    /// </summary>
    private static long MultiplyTicksClamped(long ticks, int factor)
    {
        if (ticks <= 0 || factor <= 0)
            return 0L;
        return ticks > long.MaxValue / factor ? long.MaxValue : ticks * factor;
    }

    /// <summary>
    /// Also saturates. Callers pass the positive tolerance as the right operand, so the subtraction
    /// in the check cannot overflow.
    /// </summary>
    private static long AddTicksClamped(long left, long right) =>
        left > long.MaxValue - right ? long.MaxValue : left + right;
}
