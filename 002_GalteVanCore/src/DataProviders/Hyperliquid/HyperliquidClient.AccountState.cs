/*
 * Builds the Hyperliquid client options and keeps the account view (balance, positions and open
 * orders) current, both by polling and by a live account socket. Polling starts in
 * RefreshAccountState. It posts a raw clearinghouse request first, uses the library account call
 * only if that fails, and asks for the spot clearinghouse when the perps balance is zero or below.
 * The socket path sends each message by channel to the same raw publishers, so both sources raise
 * the same events. The fields _lastPerpsAccountValue and _lastSpotAccountValue decide which
 * balance wins, and _activePositionSymbols remembers which symbols held a position so a later
 * snapshot can flatten the missing ones.
 */
using CryptoExchange.Net.Authentication;
using HyperLiquid.Net;
using HyperLiquid.Net.Clients;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;
using HyperLiquid.Net.Objects.Options;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SystemDateTime = System.DateTime;
using SystemTimeSpan = System.TimeSpan;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public sealed partial class HyperliquidClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider, IDisposable
    {
        /// <summary>
        /// Shared settings are applied first; credentials are attached only when HasCredentials
        /// accepts them, otherwise ApiCredentials keeps whatever value the options object already
        /// had.
        /// </summary>
        private void ConfigureSocketOptions(HyperLiquidSocketOptions options)
        {
            ConfigureSharedOptions(options);

            if (HasCredentials())
            {
                options.ApiCredentials = new HyperLiquidCredentials(_options.MainWalletAddress, _options.ApiWalletPrivateKey);
            }
        }

        /// <summary>
        /// Takes a plain object and writes each setting by property name through SetOption, so a
        /// property the options type lacks is skipped rather than failing.
        /// </summary>
        private void ConfigureSharedOptions(object options)
        {
            // The builder fee and address are cleared first, so the options carry no builder
            // values unless the builder check below sets both again.
            SetOption(options, "BuilderFeePercentage", 0m);
            SetOption(options, "BuilderAddress", null);

            if (HyperliquidSettings.IsBuilderConfigured)
            {
                SetOption(options, "BuilderAddress", HyperliquidSettings.BuilderAddress);
                SetOption(options, "BuilderFeePercentage", HyperliquidSettings.BuilderFeePercentage);
            }

            if (_options.UseTestnet)
            {
                SetOption(options, "Environment", HyperLiquidEnvironment.Testnet);
            }

            // This runs after the testnet step, so a custom REST address overrides the testnet
            // choice; the custom environment takes both the REST and socket addresses.
            if (GetCustomRestAddress() != null)
            {
                SetOption(options, "Environment", HyperLiquidEnvironment.CreateCustom("custom", GetCustomRestAddress(), GetCustomSocketAddress()));
            }
        }

        private bool HasCredentials()
        {
            return EvmWalletValidator.HasValidApiWalletCredentials(
                _options.MainWalletAddress,
                _options.ApiWalletPrivateKey);
        }

        /// <summary>
        /// Returns the first failing condition in a fixed order, and null when trading may proceed.
        /// For example, trading enabled, valid credentials, no stored block reason and a configured
        /// builder with an unapproved fee returns the builder fee message.
        /// </summary>
        private string GetTradingBlockReason()
        {
            if (!_options.EnableTrading)
            {
                return "Hyperliquid trading is disabled for this connection.";
            }

            if (!HasCredentials())
            {
                return "Hyperliquid trading requires Connect Wallet to create and approve an agent wallet.";
            }

            // A block reason stored after a credential problem is reported only once the
            // credentials themselves pass validation.
            if (!string.IsNullOrWhiteSpace(_tradingCredentialBlockReason))
            {
                return _tradingCredentialBlockReason;
            }

            if (!HyperliquidSettings.IsBuilderConfigured)
            {
                return "Hyperliquid builder wallet is not configured; live order routing is disabled.";
            }

            if (HyperliquidSettings.IsBuilderConfigured && !IsBuilderFeeApproved)
            {
                return "Hyperliquid builder fee must be approved before live order routing.";
            }

            return null;
        }

        /// <summary>
        /// Reading account state needs only a valid main wallet address, not the private key, so
        /// balances and positions can be read without trading being allowed.
        /// </summary>
        private string GetAccountStateBlockReason()
        {
            if (string.IsNullOrWhiteSpace(_options.MainWalletAddress) || !EvmWalletValidator.IsValidAddress(_options.MainWalletAddress))
            {
                return "Hyperliquid account state requires a main wallet address.";
            }

            return null;
        }

        /// <summary>
        /// Uses reflection to look up a public property by name; a missing or read-only property
        /// leaves the options unchanged, while a value of the wrong type makes SetValue throw.
        /// </summary>
        private static void SetOption(object options, string propertyName, object value)
        {
            var property = options.GetType().GetProperty(propertyName);
            if (property == null || !property.CanWrite)
            {
                return;
            }

            property.SetValue(options, value);
        }

        /// <summary>
        /// The library call runs only when the raw request returns false (HTTP error, empty body,
        /// non-object JSON or an exception). If the library call also fails, Message is set and
        /// logged and no balance is published.
        /// </summary>
        private async Task RefreshAccountState()
        {
            if (await RefreshRawAccountState().ConfigureAwait(false))
            {
                return;
            }

            var response = await _restClient.FuturesApi.Account
                .GetAccountInfoAsync(_options.MainWalletAddress)
                .ConfigureAwait(false);

            if (!response.Success)
            {
                Message = BuildExchangeFailureMessage(response.Error, response.Data, "Hyperliquid account state request failed.");
                LogController.Print(
                    "Hyperliquid account state request failed for " +
                    EvmWalletValidator.ShortAddress(_options.MainWalletAddress) +
                    ": " +
                    Message,
                    true);
                return;
            }

            PublishAccountSnapshot(response.Data);
        }

        /// <summary>
        /// Returns true once a clearinghouse object has been parsed and published, even if the spot
        /// follow-up then fails; false tells RefreshAccountState to try the library path.
        /// </summary>
        private async Task<bool> RefreshRawAccountState()
        {
            try
            {
                // The request body is the compact JSON object
                // {"type":"clearinghouseState","user":<address>}, with the address trimmed of
                // surrounding whitespace.
                var request = new JObject
                {
                    ["type"] = "clearinghouseState",
                    ["user"] = _options.MainWalletAddress.Trim()
                };

                using var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using var response = await SharedHttpClient.PostAsync(GetHyperliquidInfoUri(), content).ConfigureAwait(false);
                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    Message = $"Hyperliquid raw account state request failed: {(int)response.StatusCode} {response.ReasonPhrase}.";
                    LogController.Print(Message + " Response: " + responseContent, true);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    Message = "Hyperliquid raw account state request returned an empty response.";
                    LogController.Print(Message, true);
                    return false;
                }

                // A body that parses to an array or a plain value is rejected here, which leads to
                // the library fallback.
                if (!(JToken.Parse(responseContent) is JObject state))
                {
                    Message = "Hyperliquid raw account state response was not a JSON object.";
                    LogController.Print(Message + " Response: " + responseContent, true);
                    return false;
                }

                // The source tag "REST" only labels the debug log line; socket messages use the
                // default "stream".
                var usdcValue = PublishRawClearinghouseState(state, "REST");
                // A perps balance of zero or below triggers a spot query, so an account holding
                // USDC only in spot can still show a balance. For example, a resolved perps value
                // of 0 leads to a spot request.
                if (!usdcValue.HasValue || usdcValue.Value <= 0)
                {
                    await RefreshRawSpotAccountState().ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception exception)
            {
                Message = "Hyperliquid raw account state request failed: " + exception.Message;
                LogController.Print(Message + "\n" + exception.StackTrace, true);
                return false;
            }
        }

        /// <summary>
        /// Same request pattern as the perps call, for the spot clearinghouse; on every failure it
        /// sets Message, logs it and returns false without publishing.
        /// </summary>
        private async Task<bool> RefreshRawSpotAccountState()
        {
            try
            {
                var request = new JObject
                {
                    ["type"] = "spotClearinghouseState",
                    ["user"] = _options.MainWalletAddress.Trim()
                };

                using var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using var response = await SharedHttpClient.PostAsync(GetHyperliquidInfoUri(), content).ConfigureAwait(false);
                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    Message = $"Hyperliquid spot account state request failed: {(int)response.StatusCode} {response.ReasonPhrase}.";
                    LogController.Print(Message + " Response: " + responseContent, true);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    Message = "Hyperliquid spot account state request returned an empty response.";
                    LogController.Print(Message, true);
                    return false;
                }

                if (!(JToken.Parse(responseContent) is JObject state))
                {
                    Message = "Hyperliquid spot account state response was not a JSON object.";
                    LogController.Print(Message + " Response: " + responseContent, true);
                    return false;
                }

                PublishRawSpotClearinghouseState(state, "REST");
                return true;
            }
            catch (Exception exception)
            {
                Message = "Hyperliquid spot account state request failed: " + exception.Message;
                LogController.Print(Message + "\n" + exception.StackTrace, true);
                return false;
            }
        }

        /// <summary>
        /// Open orders come only through the library call. On failure Message is set and logged; a
        /// successful response with null data publishes nothing.
        /// </summary>
        private async Task RefreshOpenOrders()
        {
            var response = await _restClient.FuturesApi.Trading
                .GetOpenOrdersExtendedAsync(_options.MainWalletAddress)
                .ConfigureAwait(false);

            if (!response.Success)
            {
                Message = BuildExchangeFailureMessage(response.Error, response.Data, "Hyperliquid open orders request failed.");
                LogController.Print(
                    "Hyperliquid open orders request failed for " +
                    EvmWalletValidator.ShortAddress(_options.MainWalletAddress) +
                    ": " +
                    Message,
                    true);
                return;
            }

            if (response.Data == null)
            {
                return;
            }

            foreach (var order in response.Data)
            {
                PublishOpenOrder(order);
            }
        }

        private async Task SubscribeToAccountStreams()
        {
            // The lock lets only one caller at a time check, replace or start the account socket,
            // so overlapping calls cannot create two clients.
            await _accountStreamLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A running socket of the same wallet is reused as is. Otherwise (also after
                // Connect wallet with another wallet) the old token is cancelled and the old
                // client is disposed before a replacement is created, so two clients never
                // stream into the same handlers.
                if (_accountWebSocketClient?.IsRunning == true &&
                    string.Equals(_accountWebSocketClient.UserAddress, _options.MainWalletAddress.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _accountSubscriptionCts?.Cancel();
                _accountSubscriptionCts?.Dispose();
                // The old token is cancelled before the old client is disposed, so its loop is
                // told to stop; the new client then starts with a fresh token.
                _accountSubscriptionCts = new CancellationTokenSource();

                if (_accountWebSocketClient != null)
                {
                    await _accountWebSocketClient.DisposeAsync().ConfigureAwait(false);
                    _accountWebSocketClient = null;
                }

                _accountWebSocketClient = new HyperliquidAccountWebSocketClient(
                    GetHyperliquidAccountWebSocketUri(),
                    _options.MainWalletAddress.Trim(),
                    HandleAccountWebSocketMessageAsync,
                    LogAccountWebSocketError);
                // StartAsync can return with the client not yet running, and the status text below
                // reports either connected or reconnecting depending on IsRunning.
                await _accountWebSocketClient.StartAsync(_accountSubscriptionCts.Token).ConfigureAwait(false);

                Message = _accountWebSocketClient.IsRunning
                    ? "Hyperliquid account streams connected."
                    : "Hyperliquid account streams are reconnecting in the background.";
            }
            finally
            {
                // The lock is released in finally, so an exception while disposing or starting a
                // client does not block later subscription attempts.
                _accountStreamLock.Release();
            }
        }

        /// <summary>
        /// Chooses the public testnet or mainnet socket endpoint from the flag alone; custom
        /// addresses are handled by the instance overload below.
        /// </summary>
        private static Uri GetHyperliquidAccountWebSocketUri(bool useTestnet)
        {
            return useTestnet
                ? new Uri("wss://api.hyperliquid-testnet.xyz/ws")
                : new Uri("wss://api.hyperliquid.xyz/ws");
        }

        /// <summary>
        /// A custom socket address takes precedence over the testnet flag. "/ws" is appended
        /// directly to it, so a base ending in a slash would yield a double slash.
        /// </summary>
        private Uri GetHyperliquidAccountWebSocketUri()
        {
            if (GetCustomSocketAddress() != null)
            {
                return new Uri(GetCustomSocketAddress() + "/ws");
            }

            return GetHyperliquidAccountWebSocketUri(_options.UseTestnet);
        }

        /// <summary>
        /// The info endpoint serves both the perps and spot raw requests; a custom REST address
        /// gets "/info" appended and overrides the testnet flag.
        /// </summary>
        private Uri GetHyperliquidInfoUri()
        {
            if (GetCustomRestAddress() != null)
            {
                return new Uri(GetCustomRestAddress() + "/info");
            }

            return _options.UseTestnet
                ? new Uri("https://api.hyperliquid-testnet.xyz/info")
                : new Uri("https://api.hyperliquid.xyz/info");
        }

        /// <summary>
        /// Handling is synchronous, so a completed task is always returned. Channels not listed are
        /// ignored. For the state and open-order channels, a payload that is not an object becomes
        /// null through "as" and produces no event.
        /// </summary>
        private Task HandleAccountWebSocketMessageAsync(string channel, JToken data)
        {
            try
            {
                switch (channel)
                {
                    case "clearinghouseState":
                        PublishRawClearinghouseState(data as JObject);
                        break;
                    case "spotClearinghouseState":
                        PublishRawSpotClearinghouseState(data as JObject);
                        break;
                    case "openOrders":
                        PublishRawOpenOrders(data as JObject);
                        break;
                    case "orderUpdates":
                        PublishRawOrderUpdates(data);
                        break;
                    case "userFills":
                        PublishRawUserFills(data as JObject);
                        break;
                    case "userEvents":
                        PublishRawUserEvents(data as JObject);
                        break;
                }
            }
            catch (Exception exception)
            {
                Message = "Hyperliquid account stream message ignored: " + exception.Message;
                LogController.Print(Message + "\n" + exception.StackTrace, true);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Called by the socket client on errors; the caller's text and the exception message are
        /// combined into Message before the stack trace is logged.
        /// </summary>
        private void LogAccountWebSocketError(string message, Exception exception)
        {
            Message = message + " " + exception.Message;
            LogController.Print(Message + "\n" + exception.StackTrace, true);
        }

        /// <summary>
        /// Accepts either a wrapper with a "clearinghouseState" property (socket form) or the bare
        /// state (REST form). It publishes the balance and positions and returns the resolved
        /// balance; null comes back only when no state object exists.
        /// </summary>
        private double? PublishRawClearinghouseState(JObject state, string source = "stream")
        {
            state = state?["clearinghouseState"] as JObject ?? state;
            if (state == null)
            {
                return null;
            }

            var withdrawable = ReadDouble(state, "withdrawable");
            var marginSummaryValue = ReadDouble(state["marginSummary"], "accountValue");
            var crossMarginSummaryValue = ReadDouble(state["crossMarginSummary"], "accountValue");
            var accountBalance = ResolveAccountBalance(withdrawable, crossMarginSummaryValue, marginSummaryValue);
            var assetPositions = state["assetPositions"] as JArray;
            // Sums unrealizedPnl over all positions, counting a missing value as 0. For example,
            // positions at 12.5 and -4 give 8.5. The sum is null when there is no assetPositions
            // array.
            var unrealized = assetPositions?.Select(x => x?["position"]).Sum(x => ReadDouble(x, "unrealizedPnl") ?? 0);

            LogController.PrintDebug(
                "Hyperliquid account state (" + source + ", " +
                (_options.UseTestnet ? "testnet" : "mainnet") +
                ", " + EvmWalletValidator.ShortAddress(_options.MainWalletAddress) + "): " +
                "withdrawable=" + (withdrawable?.ToString(CultureInfo.InvariantCulture) ?? "null") +
                " crossAccount=" + (crossMarginSummaryValue?.ToString(CultureInfo.InvariantCulture) ?? "null") +
                " marginAccount=" + (marginSummaryValue?.ToString(CultureInfo.InvariantCulture) ?? "null") +
                " resolved=" + accountBalance.ToString(CultureInfo.InvariantCulture));

            // The perps value is stored before the publish decision, so the spot handler always
            // compares against the latest perps balance.
            _lastPerpsAccountValue = accountBalance;
            // A zero perps balance does not overwrite a positive cached spot balance. For example,
            // perps 0 with spot 250 publishes no balance, though positions below are still
            // published.
            if (accountBalance <= 0 && _lastSpotAccountValue.HasValue && _lastSpotAccountValue.Value > 0)
            {
                LogController.PrintDebug(
                    "Hyperliquid zero perps account state ignored because spot USDC balance is active: " +
                    _lastSpotAccountValue.Value.ToString(CultureInfo.InvariantCulture) + ".");
            }
            else
            {
                if (accountBalance > 0)
                {
                    // A funded perps account clears the spot cache, so a later zero perps state is
                    // published rather than suppressed.
                    _lastSpotAccountValue = null;
                }

                // When withdrawable is missing, the resolved balance is used as the available
                // amount.
                PublishAccountBalance(accountBalance, unrealized, withdrawable ?? accountBalance);
            }

            // Without an assetPositions array no snapshot is processed, so tracked symbols are not
            // flattened on a message that omits positions.
            if (assetPositions != null)
            {
                PublishRawPositionSnapshot(assetPositions);
            }

            return accountBalance;
        }

        /// <summary>
        /// Accepts the wrapped or bare spot state. It takes the first "USDC" entry, matched without
        /// regard to case, and caches its resolved total as the spot value whether or not a balance
        /// is published.
        /// </summary>
        private void PublishRawSpotClearinghouseState(JObject state, string source = "stream")
        {
            state = state?["spotClearinghouseState"] as JObject ?? state;
            if (state == null)
            {
                return;
            }

            var balances = state["balances"] as JArray;
            var usdcBalance = balances?
                .OfType<JObject>()
                .FirstOrDefault(balance => string.Equals(ReadString(balance, "coin"), "USDC", StringComparison.OrdinalIgnoreCase));

            // With no USDC entry the total is null and is passed to ResolveAccountBalance as is; a
            // missing hold counts as 0.
            var usdcTotal = ReadDouble(usdcBalance, "total");
            var usdcHold = ReadDouble(usdcBalance, "hold") ?? 0;
            var accountBalance = ResolveAccountBalance(usdcTotal);
            _lastSpotAccountValue = accountBalance;

            LogController.PrintDebug(
                "Hyperliquid spot account state (" + source + ", " +
                (_options.UseTestnet ? "testnet" : "mainnet") +
                ", " + EvmWalletValidator.ShortAddress(_options.MainWalletAddress) + "): " +
                "usdcTotal=" + (usdcTotal?.ToString(CultureInfo.InvariantCulture) ?? "null") +
                " usdcHold=" + usdcHold.ToString(CultureInfo.InvariantCulture) +
                " resolved=" + accountBalance.ToString(CultureInfo.InvariantCulture));

            // Available funds are the total minus held USDC, floored at zero. For example, a total
            // of 100 with a hold of 30 publishes 70, and a hold of 120 publishes 0. Spot balances
            // carry no unrealized PnL, so 0 is passed. The spot USDC stands in only for an empty
            // perps account: it never overwrites a funded perps balance, whichever stream came last.
            if (_lastPerpsAccountValue <= 0)
            {
                PublishAccountBalance(accountBalance, 0, Math.Max(0, accountBalance - usdcHold));
            }
        }

        /// <summary>
        /// Treats the array as the full set of positions. Each mapped position is published and
        /// tracked, and any tracked symbol absent from this array is published once as flat. For
        /// example, with BTC and ETH tracked and a snapshot holding only BTC, BTC is republished
        /// and ETH goes flat.
        /// </summary>
        private void PublishRawPositionSnapshot(JArray positions)
        {
            var activeSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (positions != null)
            {
                foreach (var item in positions)
                {
                    var position = MapRawPosition(item as JObject);
                    if (position == null)
                    {
                        continue;
                    }

                    // A mapped entry with size zero is still tracked and published (as Flat), so
                    // it is not flattened again by the loop below.
                    var symbol = NormalizeSymbol(position.Instrument?.Symbol);
                    activeSymbols.Add(symbol);
                    _activePositionSymbols[symbol] = symbol;
                    LogHyperliquidProviderPositionAudit(position);
                    PositionChanged?.Invoke(this, new GalteVan.Core.DataProviders.Common.Response.PositionChangedResponse
                    {
                        Position = position
                    });
                }
            }

            foreach (var symbol in _activePositionSymbols.Keys.ToArray())
            {
                // A symbol that is still active stays tracked. When TryRemove returns false the
                // symbol is already gone, so no second flat event is sent for it.
                if (activeSymbols.Contains(symbol) || !_activePositionSymbols.TryRemove(symbol, out _))
                {
                    continue;
                }

                LogHyperliquidProviderPositionFlatAudit(symbol);
                PositionChanged?.Invoke(this, new GalteVan.Core.DataProviders.Common.Response.PositionChangedResponse
                {
                    Position = new Position
                    {
                        Instrument = ResolveInstrument(symbol),
                        Quantity = 0,
                        MarketPosition = MarketPosition.Flat,
                        Unrealized = 0
                    }
                });
            }
        }

        /// <summary>
        /// Returns null for an entry without a "position" object or a coin, and the snapshot loop
        /// skips it. The sign of szi sets the direction and its magnitude sets the quantity; for
        /// example, -0.5 gives a Short of 0.5.
        /// </summary>
        private Position MapRawPosition(JObject assetPosition)
        {
            var position = assetPosition?["position"] as JObject;
            if (position == null)
            {
                return null;
            }

            var symbol = NormalizeSymbol(ReadString(position, "coin"));
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return null;
            }

            var signedSize = ReadDouble(position, "szi") ?? 0;
            var absoluteSize = Math.Abs(signedSize);
            var marketPosition = signedSize > 0
                ? MarketPosition.Long
                : signedSize < 0
                    ? MarketPosition.Short
                    : MarketPosition.Flat;

            // Leverage is rounded away from zero and floored at 1, and a missing value gives 1.
            // For example, 2.5 gives 3 and 0.4 rounds to 0, which becomes 1.
            var leverage = Math.Max(1, (int)Math.Round(ReadDouble(position["leverage"], "value") ?? 1, MidpointRounding.AwayFromZero));
            // The per-symbol leverage cache is updated only for open positions, so a flat entry
            // does not replace a remembered setting.
            if (absoluteSize > 0)
            {
                _configuredLeverageBySymbol[symbol] = leverage;
            }

            return new Position
            {
                Instrument = ResolveInstrument(symbol),
                Quantity = absoluteSize,
                MarketPosition = marketPosition,
                AverageEntryPrice = ReadDouble(position, "entryPx") ?? 0,
                Price = ReadDouble(position, "entryPx") ?? 0,
                Leverage = leverage,
                LiquidationPrice = ReadDouble(position, "liquidationPx") ?? 0,
                ExchangeMarginRequirement = ReadDouble(position, "marginUsed") ?? 0,
                Unrealized = ReadDouble(position, "unrealizedPnl") ?? 0,
                IsRealTime = true
            };
        }

        /// <summary>
        /// Every object in the "orders" array is published as Working; a payload without that array
        /// publishes nothing.
        /// </summary>
        private void PublishRawOpenOrders(JObject data)
        {
            var orders = data?["orders"] as JArray;
            if (orders == null)
            {
                return;
            }

            foreach (var item in orders.OfType<JObject>())
            {
                PublishRawOrder(item, OrderState.Working);
            }
        }

        /// <summary>
        /// Accepts a bare array, or an object carrying the list under "orders" or "orderUpdates",
        /// tried in that order.
        /// </summary>
        private void PublishRawOrderUpdates(JToken data)
        {
            var updates = data as JArray ?? data?["orders"] as JArray ?? data?["orderUpdates"] as JArray;
            if (updates == null)
            {
                return;
            }

            foreach (var item in updates.OfType<JObject>())
            {
                // An update may nest the order under "order" or be the order itself. Status and
                // statusTimestamp are always read from the outer item, and the status goes through
                // ToNativeOrderState.
                var order = item["order"] as JObject ?? item;
                var status = ReadString(item, "status");
                var timestamp = ReadDateTime(item, "statusTimestamp");
                PublishRawOrder(order, ToNativeOrderState(status), timestamp);
            }
        }
    }
}
