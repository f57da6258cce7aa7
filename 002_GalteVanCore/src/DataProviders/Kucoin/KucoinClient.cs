/*
 * Handles the KuCoin connection and private-account side of the client: it estimates the server
 * clock offset, tests connectivity, validates either Classic API-key credentials or a gateway
 * OAuth connection, builds account summaries, totals recent futures realized PnL from the ledger,
 * and loads and fee-enriches instruments. The validation methods reset and then set the shared
 * PrivateCapabilities and Message. Order routing, gateway account reads and fee lookup later read
 * those capabilities. So validation has to run before them, or they act on whatever capabilities
 * were last recorded. The Classic and gateway paths are chosen everywhere by IsGatewayAuthMode,
 * and the _loadSpot and _loadFutures flags limit which markets are considered.
 */
#nullable enable
#pragma warning disable CA1416

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Models;
using IRequest = GalteVan.Core.DataProviders.Interfaces.IRequest;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Data.Sqlite;


namespace GalteVan.Core.DataProviders.Kucoin;

public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IOrderRoutingCapabilities,
    IClientOrderReconciliationProvider, IDisposable
{
    /// <summary>
    /// Estimates the server clock by assuming the server read its time halfway through the round
    /// trip. For example, a request sent at local 1000 ms and answered at 1200 ms has a midpoint of
    /// 1100 ms, and a server stamp of 5100 ms gives TimestampOffset = +4000 ms. A positive offset
    /// means the server is ahead.
    /// </summary>
    private async Task SynchronizeTimestampOffset(CancellationToken cancellationToken = default)
    {
        // The start is taken again as the request is sent, after any wait for the shared public
        // request slot, so that the round trip covers only the network call.
        var requestStartedUtc = DateTimeOffset.UtcNow;
        var response = await GetJson(_spotBaseUrl + "/api/v1/timestamp", cancellationToken, () => requestStartedUtc = DateTimeOffset.UtcNow).ConfigureAwait(false);
        var requestCompletedUtc = DateTimeOffset.UtcNow;

        // KuCoin reports success with the code "200000". Any other code, including a missing one,
        // aborts without touching TimestampOffset.
        var code = response["code"]?.ToString();
        if (!string.Equals(code, "200000", StringComparison.Ordinal))
            throw new InvalidOperationException($"KuCoin server-time request failed: {response}");

        // A missing or non-numeric data field comes back from ToLong as zero or less and is
        // rejected, so the offset is never derived from a bogus epoch.
        var serverTimestamp = ToLong(response["data"]);
        if (serverTimestamp <= 0)
            throw new InvalidOperationException("KuCoin server-time response did not contain a valid timestamp.");

        var roundTrip = requestCompletedUtc - requestStartedUtc;
        var estimatedLocalMidpoint = requestStartedUtc.AddTicks(roundTrip.Ticks / 2);
        TimestampOffset = DateTimeOffset.FromUnixTimeMilliseconds(serverTimestamp) - estimatedLocalMidpoint;
    }

    /// <summary>
    /// Reduces any failure of TestConnection to a false result. The exception text is kept in
    /// Message for the caller to show.
    /// </summary>
    public async Task<bool> Connect(IRequest request)
    {
        try
        {
            await TestConnection(request);
            return true;
        }
        catch (Exception e)
        {
            Message = e.Message;
            return false;
        }
    }

    public async Task<bool> SubscribeToOrderRouting(IRequest request)
    {
        // Routing needs both a private-access configuration and a trading capability from the last
        // validation. Skipping validation, or a failed one, keeps routing off.
        if (!HasPrivateAccessConfiguration() || !PrivateCapabilities.HasTradingCapability)
        {
            Message = "KuCoin order routing is disabled until private access and trading permissions are validated.";
            return false;
        }

        // Account initialisation runs only after the gate passes. The message differs only by
        // authentication mode.
        await InitAccount().ConfigureAwait(false);
        Message = IsGatewayAuthMode
            ? "KuCoin gateway private reads and order routing initialized."
            : "KuCoin Classic private order and account streams initialized.";
        return true;
    }

    /// <summary>
    /// In gateway mode this reports false even if key fields are filled in, so Classic-only paths
    /// such as signed fee lookup stay unavailable there.
    /// </summary>
    public bool HasApiCredentials()
    {
        if (IsGatewayAuthMode)
            return false;

        return !string.IsNullOrWhiteSpace(_options?.APIKey) &&
               !string.IsNullOrWhiteSpace(_options?.APISecret) &&
               !string.IsNullOrWhiteSpace(_options?.APIPassphrase);
    }

    /// <summary>
    /// Gateway mode needs only a non-blank connection id. Classic mode needs all three key fields.
    /// </summary>
    public bool HasPrivateAccessConfiguration()
    {
        if (!IsGatewayAuthMode)
            return HasApiCredentials();

        return !string.IsNullOrWhiteSpace(_options?.GatewayConnectionId);
    }

    public async Task<bool> ValidatePrivateAccountAccess()
    {
        // Clearing capabilities first means every early return and every exception path below
        // leaves no stale trading rights behind.
        PrivateCapabilities = KucoinPrivateCapabilities.None;
        if (IsGatewayAuthMode)
            return await ValidateGatewayPrivateAccountAccess().ConfigureAwait(false);

        if (!HasApiCredentials())
        {
            Message = "KuCoin API key, secret, and passphrase are required for live account access.";
            return false;
        }

        try
        {
            var response = await GetSignedJson(
                    _spotBaseUrl + "/api/v1/user/api-key",
                    KucoinMarketType.Spot)
                .ConfigureAwait(false);

            // A null data field, or one that is not an object, counts as a failed validation
            // rather than an exception.
            if (response["data"] is not JObject info)
            {
                Message = "KuCoin API-key validation returned an empty response.";
                return false;
            }

            var siteType = info["siteType"]?.ToString();
            // Only the "global" site type is accepted, ignoring case. A missing site type gets its
            // own message but still fails.
            if (!string.Equals(siteType, "global", StringComparison.OrdinalIgnoreCase))
            {
                Message = string.IsNullOrWhiteSpace(siteType)
                    ? "KuCoin did not report a site type for this API key; GalteVan currently supports KuCoin Global only."
                    : $"This API key belongs to KuCoin site '{siteType}'. GalteVan currently supports KuCoin Global only.";
                return false;
            }

            // A reported version of zero, including a missing field, skips the comparison. For
            // example, reported 3 against configured 2 fails, while reported 0 passes.
            var reportedApiKeyVersion = (int)ToLong(info["apiVersion"]);
            var configuredApiKeyVersion = GetConfiguredApiKeyVersion();
            if (reportedApiKeyVersion > 0 && reportedApiKeyVersion != configuredApiKeyVersion)
            {
                Message =
                    $"KuCoin reports API key version {reportedApiKeyVersion}, but this connection is configured for version {configuredApiKeyVersion}. " +
                    "Update API Key Version and test again.";
                return false;
            }

            // The options adopt the version KuCoin reported, so later signing matches the key.
            if (reportedApiKeyVersion > 0)
                _options.ApiKeyVersion = reportedApiKeyVersion;

            var permissions = info["permission"]?.ToString();
            PrivateCapabilities = BuildPrivateCapabilities(permissions, _loadSpot, _loadFutures);
            var hasSpotTradingPermission = PrivateCapabilities.CanTradeSpot;
            var hasFuturesTradingPermission = PrivateCapabilities.CanTradeFutures;
            // Each loaded market needs the General permission for reads. Without it the whole
            // validation fails and the capabilities are cleared again.
            if ((_loadSpot && !PrivateCapabilities.CanReadSpotAccount) ||
                (_loadFutures && !PrivateCapabilities.CanReadFuturesAccount))
            {
                Message = "KuCoin API key is missing the General permission required for account, order, fill, fee, and reconciliation reads.";
                PrivateCapabilities = KucoinPrivateCapabilities.None;
                return false;
            }

            var missingPermissions = new List<string>();
            if (_loadSpot && !hasSpotTradingPermission)
                missingPermissions.Add("Spot");
            if (_loadFutures && !hasFuturesTradingPermission)
                missingPermissions.Add("Futures");

            // A key that can read but reports no trading capability is rejected. When trading is
            // present but some loaded market lacks it, the method still succeeds and lists the
            // missing markets in Message.
            if (!PrivateCapabilities.HasTradingCapability)
            {
                Message = "KuCoin API key is readable but lacks the required trading permission(s): " +
                          string.Join(", ", missingPermissions) + ".";
                return false;
            }

            Message = missingPermissions.Count == 0
                ? "KuCoin Global API key and requested trading permissions validated."
                : "KuCoin credentials validated with partial trading access. Missing permission(s): " +
                  string.Join(", ", missingPermissions) + ".";
            return true;
        }
        catch (Exception ex)
        {
            // Prefers the KuCoin "msg" text pulled from the exception for the user, while the full
            // exception message goes to the debug log.
            Message = ExtractKucoinApiMessage(ex.Message) ?? "KuCoin private account validation failed.";
            LogController.PrintDebug("[KUCOIN] Private account validation failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Gateway counterpart of Classic validation. The capability decision itself is delegated to
    /// the static evaluator, so it can be checked without network calls.
    /// </summary>
    private async Task<bool> ValidateGatewayPrivateAccountAccess()
    {
        if (string.IsNullOrWhiteSpace(_options?.GatewayConnectionId))
        {
            Message = "Complete KuCoin OAuth before using private account access.";
            return false;
        }

        try
        {
            var transport = GetGatewayTransport();
            var connection = await transport.GetConnectionAsync().ConfigureAwait(false);
            var gateway = await transport.GetCapabilitiesAsync().ConfigureAwait(false);
            // The gateway must echo back the configured connection id, compared trimmed and
            // ignoring case. A mismatch throws and lands in the catch below, which disables
            // private access.
            if (connection == null || gateway == null || !string.Equals(connection.ConnectionId?.Trim(),
                    _options.GatewayConnectionId?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The KuCoin gateway did not return the requested connection identity.");
            }

            // Granted permissions and auth status are written to the options even when the
            // connection turns out unusable, so the stored state reflects the gateway's latest
            // answer.
            var evaluation = EvaluateGatewayCapabilities(connection, gateway, _loadSpot, _loadFutures);
            _options.SetGatewayPermissions(evaluation.GrantedPermissions);
            _options.BrokerAuthStatus = evaluation.BrokerAuthStatus;
            PrivateCapabilities = evaluation.PrivateCapabilities;
            if (!evaluation.ConnectionUsable)
            {
                Message = evaluation.Message;
                return false;
            }

            // Applies the same per-market read requirement as the Classic path, clearing
            // capabilities when it fails.
            if ((_loadSpot && !PrivateCapabilities.CanReadSpotAccount) ||
                (_loadFutures && !PrivateCapabilities.CanReadFuturesAccount))
            {
                Message = "The linked KuCoin connection does not currently have authoritative private-read access.";
                PrivateCapabilities = KucoinPrivateCapabilities.None;
                return false;
            }

            Message = evaluation.Message;
            return true;
        }
        catch (Exception ex)
        {
            // Any transport or identity failure drops all capabilities, so routing stays disabled
            // until a later validation succeeds.
            PrivateCapabilities = KucoinPrivateCapabilities.None;
            Message = "KuCoin gateway permissions could not be revalidated; private routing remains disabled.";
            LogController.PrintDebug("[KUCOIN-GATEWAY] Authoritative capability refresh failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: both records must be present, the status must not be Revoked
    /// (NotConnected), it must be Active or SafetyHold, the provider must be Live, and the API mode
    /// must be Classic. Each failed check returns an unusable result with Failed status. Only after
    /// all of them are permissions and markets evaluated.
    /// </summary>
    internal static KucoinGatewayCapabilityEvaluation EvaluateGatewayCapabilities(
        KucoinGatewayConnection connection,
        KucoinGatewayCapabilities gateway,
        bool loadSpot,
        bool loadFutures)
    {
        if (connection == null || gateway == null)
        {
            return KucoinGatewayCapabilityEvaluation.Unusable(
                "The KuCoin gateway did not return authoritative connection capabilities.",
                KucoinBrokerAuthStatus.Failed);
        }

        var state = connection.Status?.Trim() ?? string.Empty;
        if (string.Equals(state, "Revoked", StringComparison.OrdinalIgnoreCase))
        {
            return KucoinGatewayCapabilityEvaluation.Unusable("The KuCoin OAuth connection has been revoked.",
                KucoinBrokerAuthStatus.NotConnected);
        }

        if (!string.Equals(state, "Active", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(state, "SafetyHold", StringComparison.OrdinalIgnoreCase))
        {
            return KucoinGatewayCapabilityEvaluation.Unusable("The KuCoin gateway returned an unsupported connection state.",
                KucoinBrokerAuthStatus.Failed);
        }

        if (!string.Equals(gateway.ProviderMode, "Live", StringComparison.OrdinalIgnoreCase))
        {
            return KucoinGatewayCapabilityEvaluation.Unusable("The KuCoin OAuth provider is not in authoritative Live mode.",
                KucoinBrokerAuthStatus.Failed);
        }

        if (!string.Equals(gateway.TradingApiMode, "Classic", StringComparison.OrdinalIgnoreCase))
        {
            return KucoinGatewayCapabilityEvaluation.Unusable(
                "The KuCoin gateway did not prove Classic Spot/Futures API mode; UTA/unified routing is not allowed.",
                KucoinBrokerAuthStatus.Failed);
        }

        // Supported permissions and markets are matched ignoring case. A null list counts as
        // empty, so nothing can be granted.
        var supportedPermissions = new HashSet<string>(gateway.SupportedPermissions ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Keeps only granted permissions the gateway supports, then trims, upper-cases,
        // de-duplicates and sorts them. For example, granted [" api_spot ", "API_SPOT", "X"] with
        // "API_SPOT" supported yields ["API_SPOT"].
        var grantedPermissions = (connection.GrantedPermissions ?? Array.Empty<string>())
            .Where(permission => !string.IsNullOrWhiteSpace(permission) && supportedPermissions.Contains(permission.Trim()))
            .Select(permission => permission.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(permission => permission, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var grantedSet = new HashSet<string>(grantedPermissions, StringComparer.OrdinalIgnoreCase);
        var supportedMarkets = new HashSet<string>(gateway.SupportedMarkets ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Reads require both the gateway-wide switch and the API_COMMON grant.
        var hasReadScope = gateway.PrivateReadsEnabled && grantedSet.Contains("API_COMMON");
        // Execution is allowed only in the Active state. A SafetyHold connection can still read
        // but never trade.
        var hasExecutionScope = gateway.ExecutionEnabled && string.Equals(state, "Active", StringComparison.OrdinalIgnoreCase);
        // Trading in a market needs every condition together: execution, the market loaded
        // locally, read scope, the market supported by the gateway, and its market permission.
        var spotTrading = hasExecutionScope && loadSpot && hasReadScope &&
                          supportedMarkets.Contains("spot") && grantedSet.Contains("API_SPOT");
        var futuresTrading = hasExecutionScope && loadFutures && hasReadScope &&
                             supportedMarkets.Contains("futures") && grantedSet.Contains("API_FUTURES");

        var capabilities = new KucoinPrivateCapabilities
        {
            CanReadSpotAccount = loadSpot && hasReadScope && supportedMarkets.Contains("spot"),
            CanTradeSpot = spotTrading,
            CanReadFuturesAccount = loadFutures && hasReadScope && supportedMarkets.Contains("futures"),
            CanTradeFutures = futuresTrading
        };
        // Any trading capability marks the connection TradingEnabled. Otherwise it is recorded as
        // read-only.
        var authStatus = capabilities.HasTradingCapability
            ? KucoinBrokerAuthStatus.TradingEnabled
            : KucoinBrokerAuthStatus.ConnectedReadOnly;
        string message;
        // The SafetyHold message is checked first; in that state trading is already false from the
        // execution rule.
        if (string.Equals(state, "SafetyHold", StringComparison.OrdinalIgnoreCase))
        {
            message = "KuCoin OAuth private reads are available, but gateway execution is on a safety hold.";
        }
        else if (capabilities.HasTradingCapability)
        {
            var tradingMarkets = new List<string>();
            if (capabilities.CanTradeSpot)
                tradingMarkets.Add("Spot");
            if (capabilities.CanTradeFutures)
                tradingMarkets.Add("Futures");
            message = "KuCoin gateway private reads and approved " + string.Join(" and ", tradingMarkets) +
                      " trading capability validated.";
        }
        else
        {
            message = "KuCoin OAuth is connected for private reads; gateway order routing is disabled.";
        }

        // Reaching here always means usable, even with no trading and even with no read access.
        // The caller applies its own read check afterwards.
        return new KucoinGatewayCapabilityEvaluation(true, capabilities, authStatus, grantedPermissions, message);
    }

    /// <summary>
    /// Turns an error text into its most useful part. JSON after the first '{' is searched for
    /// "msg". Otherwise, text beginning with "KuCoin API error " is cut after its first colon; for
    /// example, "KuCoin API error 401: Invalid key" becomes "Invalid key". Anything else is
    /// returned trimmed, and null or blank input gives null.
    /// </summary>
    private static string? ExtractKucoinApiMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        var braceIndex = message.IndexOf('{');
        if (braceIndex >= 0)
        {
            try
            {
                var payload = JObject.Parse(message[braceIndex..]);
                var apiMessage = payload["msg"]?.ToString();
                if (!string.IsNullOrWhiteSpace(apiMessage))
                    return apiMessage.Trim();
            }
            catch
            {
                // The original diagnostic is displayed when the body is not JSON.
            }
        }

        if (message.StartsWith("KuCoin API error ", StringComparison.OrdinalIgnoreCase))
        {
            // The first colon in the whole message is used. A colon at the very end leaves nothing
            // and falls through to the trimmed full text.
            var separator = message.IndexOf(':');
            if (separator >= 0 && separator + 1 < message.Length)
            {
                var apiMessage = message[(separator + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(apiMessage))
                    return apiMessage;
            }
        }

        return message.Trim();
    }

    /// <summary>
    /// Parses KuCoin's comma-separated permission list, trimming entries and ignoring case. For
    /// example, "General,Spot" with both markets loaded gives spot and futures reads but spot
    /// trading only. Null text gives no capabilities at all.
    /// </summary>
    internal static KucoinPrivateCapabilities BuildPrivateCapabilities(string? permissionText, bool loadSpot, bool loadFutures)
    {
        var permissions = new HashSet<string>(
            (permissionText ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        var canRead = permissions.Contains("General");

        return new KucoinPrivateCapabilities
        {
            CanReadSpotAccount = loadSpot && canRead,
            CanTradeSpot = loadSpot && permissions.Contains("Spot"),
            CanReadFuturesAccount = loadFutures && canRead,
            CanTradeFutures = loadFutures && permissions.Contains("Futures")
        };
    }

    /// <summary>
    /// The Classic path loads the spot summary and the USDT and USDC futures summaries, the two
    /// futures requests running concurrently. Summaries that come back null are dropped, so one
    /// failed market does not empty the result.
    /// </summary>
    public async Task<IReadOnlyList<KucoinAccountSummary>> GetAccountSummaries()
    {
        if (IsGatewayAuthMode)
            return await GetGatewayAccountSummaries().ConfigureAwait(false);

        if (!HasApiCredentials())
        {
            Message = "KuCoin API key, secret, and passphrase are required for live account access.";
            return Array.Empty<KucoinAccountSummary>();
        }

        var spotSummary = _loadSpot
            ? await TryGetSpotAccountSummary().ConfigureAwait(false)
            : null;
        var futuresSummaries = _loadFutures
            ? await Task.WhenAll(
                    TryGetFuturesAccountSummary("USDT"),
                    TryGetFuturesAccountSummary("USDC"))
                .ConfigureAwait(false)
            : Array.Empty<KucoinAccountSummary>();

        return new[] { spotSummary }
            .Concat(futuresSummaries)
            .Where(summary => summary != null)
            .ToList();
    }

    /// <summary>
    /// Gateway summaries are requested only for markets that are both loaded and readable under the
    /// last validated capabilities. The result is an empty list when neither applies.
    /// </summary>
    private async Task<IReadOnlyList<KucoinAccountSummary>> GetGatewayAccountSummaries()
    {
        if (!HasPrivateAccessConfiguration())
        {
            Message = "Complete KuCoin OAuth before using private account access.";
            return Array.Empty<KucoinAccountSummary>();
        }

        var summaries = new List<KucoinAccountSummary>();
        if (_loadSpot && PrivateCapabilities.CanReadSpotAccount)
        {
            var accounts = await GetGatewayTransport().GetAccountsAsync(KucoinMarketType.Spot).ConfigureAwait(false);
            summaries.AddRange(accounts.Select(ToAccountSummary));
        }

        if (_loadFutures && PrivateCapabilities.CanReadFuturesAccount)
        {
            var accounts = await GetGatewayTransport().GetAccountsAsync(KucoinMarketType.Futures).ConfigureAwait(false);
            summaries.AddRange(accounts.Select(ToAccountSummary));
        }

        return summaries;
    }

    /// <summary>
    /// The account type falls back to the market name. A futures account reports its settlement
    /// currency when one is present. Missing balances become 0, and missing PnL stays null rather
    /// than zero.
    /// </summary>
    private static KucoinAccountSummary ToAccountSummary(KucoinGatewayAccount account)
    {
        var accountType = string.IsNullOrWhiteSpace(account?.AccountType) ? account?.Market : account.AccountType;
        var isFutures = string.Equals(accountType, KucoinMarketType.Futures.ToString(), StringComparison.OrdinalIgnoreCase);
        return new KucoinAccountSummary
        {
            AccountId = account?.AccountId,
            AccountType = accountType,
            Currency = isFutures && !string.IsNullOrWhiteSpace(account?.SettlementCurrency)
                ? account.SettlementCurrency
                : account?.Currency,
            Balance = DecimalToDouble(account?.Balance ?? 0),
            AvailableBalance = DecimalToDouble(account?.AvailableBalance ?? 0),
            Realized = account?.RealizedPnl.HasValue == true ? DecimalToDouble(account.RealizedPnl.Value) : null,
            Unrealized = account?.UnrealizedPnl.HasValue == true ? DecimalToDouble(account.UnrealizedPnl.Value) : null
        };
    }

    /// <summary>
    /// Sums the last 24 hours of completed RealisedPNL ledger entries, newest first, paging by
    /// offset. The page limit and per-page count both use MaxSpotFeeLookupSelection. Any failure,
    /// including running past the page bound, is logged and returns null so callers can tell it
    /// apart from a real zero. For example, an entry with amount 12.5 and fee -0.3 adds 12.2.
    /// </summary>
    private async Task<double?> TryGetFuturesRealizedPnl(string settlementCurrency)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            var start = now.AddHours(-24).ToUnixTimeMilliseconds();
            var end = now.ToUnixTimeMilliseconds();
            long? offset = null;
            var seenOffsets = new HashSet<long>();
            double realized = 0;

            for (var page = 1; page <= MaxSpotFeeLookupSelection; page++)
            {
                var url = $"{_futuresBaseUrl}/api/v1/transaction-history" +
                          $"?currency={Uri.EscapeDataString(settlementCurrency)}&type=RealisedPNL" +
                          $"&forward=false" +
                          $"&startAt={start.ToString(System.Globalization.CultureInfo.InvariantCulture)}&endAt={end.ToString(System.Globalization.CultureInfo.InvariantCulture)}&maxCount={MaxSpotFeeLookupSelection}" +
                          (offset.HasValue ? "&offset=" + offset.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
                var response = await GetSignedJson(url, KucoinMarketType.Futures).ConfigureAwait(false);
                var data = response["data"] as JObject;
                var dataList = data?["dataList"] as JArray;
                // A response without a dataList yields null, not a zero total.
                if (dataList == null)
                    return null;

                foreach (var entry in dataList.OfType<JObject>())
                {
                    var ledgerOffset = ToLong(entry["offset"]);
                    // Entries repeated across pages are skipped by their ledger offset. Entries
                    // with offset zero or no offset are never treated as duplicates.
                    if (ledgerOffset > 0 && !seenOffsets.Add(ledgerOffset))
                        continue;

                    // Entries are kept only when their type is RealisedPNL and their status is
                    // Completed or blank.
                    if (!string.Equals(entry["type"]?.ToString(), "RealisedPNL", StringComparison.OrdinalIgnoreCase) ||
                        (!string.Equals(entry["status"]?.ToString(), "Completed", StringComparison.OrdinalIgnoreCase) &&
                         !string.IsNullOrWhiteSpace(entry["status"]?.ToString())))
                    {
                        continue;
                    }

                    // For a cash ledger, amount is income or cost and fee is subtracted.
                    realized += ToDouble(entry["amount"]) - Math.Abs(ToDouble(entry["fee"]));
                }

                // The running total is returned as soon as KuCoin reports no more pages.
                if (!ToBool(data?["hasMore"]))
                    return realized;

                var nextOffset = GetFuturesLedgerNextOffset(dataList);
                // A next offset that is missing or equal to the current one would request the same
                // page forever, so the lookup fails instead.
                if (!nextOffset.HasValue || offset == nextOffset)
                    throw new InvalidDataException("KuCoin Futures ledger reported more pages without a usable next offset.");

                offset = nextOffset;
            }

            // Reached only when every allowed page still reported more data.
            throw new InvalidDataException(
                $"KuCoin Futures ledger exceeded the bounded {MaxSpotFeeLookupSelection}-page reconciliation window.");
        }
        catch (Exception ex)
        {
            LogController.PrintDebug("[KUCOIN] Futures realized PnL ledger unavailable: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Spot instruments load before futures. Duplicates are removed, and the result is sorted by
    /// symbol.
    /// </summary>
    public async Task<IResponse> GetInstruments(IRequest request)
    {
        var instruments = new List<KucoinInstrument>();

        if (_loadSpot) instruments.AddRange(await GetSpotInstruments());

        if (_loadFutures) instruments.AddRange(await GetFuturesInstruments());

        var providerAccuratePayload = DeduplicateInstrumentPayload(instruments);
        return new InstrumentsResponse
        {
            Instruments = providerAccuratePayload.OrderBy(x => x.Symbol).ToList()
        };
    }

    /// <summary>
    /// Fills in exact per-instrument fee rates. Rows are reduced to the first one per market type
    /// and symbol, ignoring case, and cached rates are applied first. Rows that already carry the
    /// exact Classic fee source are then skipped, so only the remainder is looked up or marked
    /// unavailable.
    /// </summary>
    public async Task EnrichActualFeeRatesAsync(
        IList<KucoinInstrument>? instruments,
        CancellationToken cancellationToken = default)
    {
        if (instruments == null || instruments.Count == 0)
            return;

        // Resolve one canonical provider row per market type and exchange symbol.
        var uniqueInstruments = instruments
            .Where(instrument => instrument != null && !string.IsNullOrWhiteSpace(instrument.Symbol))
            .GroupBy(instrument => $"{instrument.Type}:{instrument.Symbol}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        ApplyCachedActualFeeRates(uniqueInstruments);

        uniqueInstruments = uniqueInstruments
            .Where(instrument => !string.Equals(instrument.FeeRateSource,
                "KuCoin Classic account/pair actual fee (/api/v1/trade-fees)", StringComparison.Ordinal))
            .ToList();
        if (uniqueInstruments.Count == 0)
            return;
        // Gateway mode always fails this check, so in that mode uncached rows are marked
        // unavailable instead of being looked up.
        if (!HasApiCredentials())
        {
            SetFeeRateSource(uniqueInstruments,
                "Unavailable: a validated KuCoin Classic private account is required for exact fee lookup");
            return;
        }

        var spotInstruments = uniqueInstruments
            .Where(instrument => instrument.Type == KucoinMarketType.Spot)
            .ToList();
        var futures = uniqueInstruments
            .Where(instrument => instrument.Type == KucoinMarketType.Futures)
            .ToList();

        // Spot rows need a readable spot account and must number no more than
        // MaxSpotFeeLookupSelection. Otherwise every spot row gets an explanatory fee source
        // instead of a lookup.
        if (spotInstruments.Count > 0)
        {
            if (!PrivateCapabilities.CanReadSpotAccount)
                SetFeeRateSource(spotInstruments, "Unavailable: KuCoin General permission is required for Classic fee lookup");
            else if (spotInstruments.Count > MaxSpotFeeLookupSelection)
                SetFeeRateSource(spotInstruments, "Unavailable: narrow the instrument results for exact KuCoin Classic fee lookup");
            else
                await EnrichSpotActualFeeRatesAsync(spotInstruments, cancellationToken).ConfigureAwait(false);
        }

        // Futures rows follow the same rule with their own limit, MaxFuturesFeeLookupSelection.
        // They run after the spot lookup finishes.
        if (futures.Count > 0)
        {
            if (!PrivateCapabilities.CanReadFuturesAccount)
                SetFeeRateSource(futures, "Unavailable: KuCoin General permission is required for Classic fee lookup");
            else if (futures.Count > MaxFuturesFeeLookupSelection)
                SetFeeRateSource(futures, "Unavailable: narrow the instrument results for exact KuCoin Classic fee lookup");
            else
                await EnrichFuturesActualFeeRatesAsync(futures, cancellationToken).ConfigureAwait(false);
        }
    }
}
