using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.Enums;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;
using Nethereum.Signer;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    /// <summary>
    /// The steps of HyperliquidWalletConnectWindow that the wallet flow reports its progress through.
    /// </summary>
    public interface IHyperliquidWalletConnectView
    {
        void SetConnectedWallet(string shortAddress);
        void SetBuilderApprovalPending();
        void SetBuilderApprovalComplete();
        void SetBuilderApprovalSkipped();
        void SetAgentApprovalPending();
        void SetAgentApprovalComplete(string shortAgentAddress);
        void SetDepositPending(string amount);
        void SetDepositSubmitted(string txHash);
        void SetDepositComplete(string txHash);
        Task<decimal?> PromptForFundingAmountAsync();
        void SetComplete();
        void SetFailure(string message);
    }

    /// <summary>
    /// Hyperliquid > Connect wallet and Deposit USDC for one Hyperliquid connection. The user's
    /// wallet pairs through WalletConnect from the URI the window shows; connect then makes a local
    /// agent (API) wallet key, has the main wallet approve it and, when a builder is configured, the
    /// builder fee (EIP-712 signatures that the flow sends to the exchange's /exchange), stores the
    /// wallet in the connection's options and marks the connection ready to trade; a deposit is a
    /// native USDC transfer from the main wallet to Bridge2 on the options' chain.
    /// </summary>
    public sealed class HyperliquidWalletConnectFlow
    {
        /// <summary>Native USDC on Arbitrum, the token Bridge2 takes.</summary>
        public const string ArbitrumUsdcAddress = "0xaf88d065e77c8cc2239327c5edb3a432268e5831";

        private static readonly HttpClient Http = new HttpClient();
        private readonly Hyperliquid _connection;
        private readonly string _topic;
        private string _walletAddress;

        public HyperliquidWalletConnectFlow(Hyperliquid connection)
        {
            _connection = connection;
            _topic = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            PairingUri = $"wc:{_topic}@2?relay-protocol=irn&symKey={Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()}";
        }

        /// <summary>The WalletConnect pairing URI the window shows as a QR code.</summary>
        public string PairingUri { get; }

        public string NetworkName => Options.UseTestnet ? "Arbitrum Sepolia" : "Arbitrum";

        private HyperliquidConnectionOptions Options => (HyperliquidConnectionOptions)_connection.Options;

        private string ChainId => Options.UseTestnet ? HyperliquidSettings.TestnetWalletConnectChainId : HyperliquidSettings.MainnetWalletConnectChainId;

        /// <summary>
        /// Pairs, approves a new agent wallet (and the builder fee when configured), stores the
        /// wallet and marks the connection ready to trade, then offers a deposit. False, with the
        /// reason shown through SetFailure, when a step did not complete.
        /// </summary>
        public async Task<bool> ConnectAsync(IHyperliquidWalletConnectView view, CancellationToken cancellationToken = default)
        {
            try
            {
                await PairAsync(view, cancellationToken).ConfigureAwait(false);

                var builderApproved = HyperliquidSettings.IsBuilderConfigured;
                if (builderApproved)
                {
                    view.SetBuilderApprovalPending();
                    await ApproveAsync("approveBuilderFee", new JObject
                    {
                        ["maxFeeRate"] = HyperliquidSettings.BuilderFeePercentage.ToString("0.###", CultureInfo.InvariantCulture) + "%",
                        ["builder"] = HyperliquidSettings.BuilderAddress.ToLowerInvariant()
                    }, new[] { ("maxFeeRate", "string"), ("builder", "address") }, cancellationToken).ConfigureAwait(false);
                    view.SetBuilderApprovalComplete();
                }
                else
                {
                    view.SetBuilderApprovalSkipped();
                }

                var agentKey = EthECKey.GenerateKey();
                var agentAddress = EvmWalletValidator.NormalizeAddress(agentKey.GetPublicAddress());
                view.SetAgentApprovalPending();
                await ApproveAsync("approveAgent", new JObject { ["agentAddress"] = agentAddress, ["agentName"] = "GalteVan" },
                    new[] { ("agentAddress", "address"), ("agentName", "string") }, cancellationToken).ConfigureAwait(false);

                Options.MainWalletAddress = _walletAddress;
                Options.ApiWalletAddress = agentAddress;
                Options.ApiWalletPrivateKey = agentKey.GetPrivateKey();
                Options.EnableTrading = true;
                StoreWalletOptions(builderApproved);
                _connection.MarkWalletTradingReady(builderApproved);
                // The wallet now trades: order routing (with the account state) starts as a connect
                // of a trading wallet starts it.
                if (_connection.IsConnected && _connection.Client is HyperliquidClient client && !await client.SubscribeToOrderRouting(null).ConfigureAwait(false))
                {
                    throw new InvalidOperationException(client.Message);
                }

                // The account holds the connected wallet's working orders only, as it holds its
                // positions only: another wallet's leave it, and its open orders bring them back
                // when that wallet is connected again.
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, _connection) && x.AccountType == AccountType.Broker).ToList())
                {
                    foreach (var order in account.GetOrdersSnapshot().Where(x => !Market.Account.IsFinal(x.OrderState) &&
                                                                                 !string.Equals(x.ExternalAccountId, _walletAddress, StringComparison.OrdinalIgnoreCase)))
                    {
                        account.RemoveOrder(order.Guid);
                    }
                }

                view.SetAgentApprovalComplete(EvmWalletValidator.ShortAddress(agentAddress));

                if (await view.PromptForFundingAmountAsync().ConfigureAwait(false) is decimal amount)
                {
                    await TransferAsync(view, amount, cancellationToken).ConfigureAwait(false);
                }

                view.SetComplete();
                return true;
            }
            catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
            {
                view.SetFailure(exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Pairs and sends the amount of native USDC from the wallet to Bridge2. Null, with the
        /// reason shown through SetFailure, when the transfer did not complete.
        /// </summary>
        public async Task<HyperliquidDepositResult> DepositAsync(IHyperliquidWalletConnectView view, decimal amount, CancellationToken cancellationToken = default)
        {
            try
            {
                await PairAsync(view, cancellationToken).ConfigureAwait(false);
                return await TransferAsync(view, amount, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
            {
                view.SetFailure(exception.Message);
                return null;
            }
        }

        private async Task PairAsync(IHyperliquidWalletConnectView view, CancellationToken cancellationToken)
        {
            var session = await RelayAsync("pair", new JObject { ["uri"] = PairingUri, ["chainId"] = ChainId }, cancellationToken).ConfigureAwait(false);
            _walletAddress = EvmWalletValidator.NormalizeAddress((string)session["address"]);
            view.SetConnectedWallet(EvmWalletValidator.ShortAddress(_walletAddress));
        }

        private async Task<HyperliquidDepositResult> TransferAsync(IHyperliquidWalletConnectView view, decimal amount, CancellationToken cancellationToken)
        {
            var text = amount.ToString("0.######", CultureInfo.InvariantCulture);
            view.SetDepositPending(text);
            // transfer(address,uint256): the recipient and the amount in USDC's 6 decimals, each as
            // a 32-byte word.
            var units = new BigInteger(decimal.Truncate(amount * 1_000_000m));
            var data = "0xa9059cbb" + HyperliquidSettings.MainnetBridge2Address.Substring(2).ToLowerInvariant().PadLeft(64, '0') + units.ToString("x").TrimStart('0').PadLeft(64, '0');
            var transaction = new JObject { ["from"] = _walletAddress, ["to"] = ArbitrumUsdcAddress, ["data"] = data, ["value"] = "0x0" };
            var txHash = (string)await RequestAsync("eth_sendTransaction", new JArray(transaction), cancellationToken).ConfigureAwait(false);
            view.SetDepositSubmitted(txHash);
            view.SetDepositComplete(txHash);
            return new HyperliquidDepositResult
            {
                Address = _walletAddress,
                Amount = text,
                TxHash = txHash,
                ChainId = ChainId,
                BridgeAddress = HyperliquidSettings.MainnetBridge2Address,
                UsdcAddress = ArbitrumUsdcAddress
            };
        }

        /// <summary>
        /// A user-signed action: the main wallet signs its fields as the HyperliquidTransaction
        /// EIP-712 struct under the HyperliquidSignTransaction domain, and the action goes to the
        /// exchange with that signature.
        /// </summary>
        private async Task ApproveAsync(string type, JObject fields, (string Name, string Type)[] fieldTypes, CancellationToken cancellationToken)
        {
            var nonce = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var signatureChainId = Options.UseTestnet ? HyperliquidSettings.TestnetSignatureChainId : HyperliquidSettings.MainnetSignatureChainId;
            var hyperliquidChain = Options.UseTestnet ? "Testnet" : "Mainnet";
            var action = new JObject { ["type"] = type, ["signatureChainId"] = signatureChainId, ["hyperliquidChain"] = hyperliquidChain };
            action.Merge(fields);
            action["nonce"] = nonce;

            var primaryType = "HyperliquidTransaction:" + char.ToUpperInvariant(type[0]) + type.Substring(1);
            var message = new JObject { ["hyperliquidChain"] = hyperliquidChain };
            message.Merge(fields);
            message["nonce"] = nonce;
            var typedData = new JObject
            {
                ["types"] = new JObject
                {
                    ["EIP712Domain"] = Fields(("name", "string"), ("version", "string"), ("chainId", "uint256"), ("verifyingContract", "address")),
                    [primaryType] = Fields(new[] { ("hyperliquidChain", "string") }.Concat(fieldTypes).Append(("nonce", "uint64")).ToArray())
                },
                ["primaryType"] = primaryType,
                ["domain"] = new JObject
                {
                    ["name"] = "HyperliquidSignTransaction",
                    ["version"] = "1",
                    ["chainId"] = Convert.ToInt64(signatureChainId, 16),
                    ["verifyingContract"] = "0x0000000000000000000000000000000000000000"
                },
                ["message"] = message
            };

            var signature = ((string)await RequestAsync("eth_signTypedData_v4", new JArray(_walletAddress, typedData.ToString(Newtonsoft.Json.Formatting.None)), cancellationToken).ConfigureAwait(false)).Substring(2);
            var body = new JObject
            {
                ["action"] = action,
                ["nonce"] = nonce,
                ["signature"] = new JObject { ["r"] = "0x" + signature.Substring(0, 64), ["s"] = "0x" + signature.Substring(64, 64), ["v"] = Convert.ToInt32(signature.Substring(128, 2), 16) }
            };
            var exchange = string.IsNullOrWhiteSpace(Options.ApiAddress)
                ? (Options.UseTestnet ? "https://api.hyperliquid-testnet.xyz" : "https://api.hyperliquid.xyz")
                : Options.ApiAddress.Trim().TrimEnd('/');
            var response = await PostAsync(exchange + "/exchange", body, cancellationToken).ConfigureAwait(false);
            if ((string)response["status"] != "ok")
            {
                throw new InvalidOperationException($"Hyperliquid refused {type}: {response["response"]}");
            }
        }

        private static JArray Fields(params (string Name, string Type)[] fields)
            => new JArray(fields.Select(field => new JObject { ["name"] = field.Name, ["type"] = field.Type }));

        private async Task<JToken> RequestAsync(string method, JArray parameters, CancellationToken cancellationToken)
        {
            var answer = await RelayAsync("request", new JObject { ["topic"] = _topic, ["chainId"] = ChainId, ["method"] = method, ["params"] = parameters }, cancellationToken).ConfigureAwait(false);
            return answer["result"];
        }

        /// <summary>
        /// A call to the WalletConnect relay (HyperliquidSettings.EffectiveWalletConnectRelayUrl)
        /// under the Reown project id; the wallet's refusal is thrown with its reason.
        /// </summary>
        private static async Task<JObject> RelayAsync(string path, JObject body, CancellationToken cancellationToken)
        {
            var address = $"{HyperliquidSettings.EffectiveWalletConnectRelayUrl.TrimEnd('/')}/{path}?projectId={Uri.EscapeDataString(HyperliquidSettings.EffectiveReownProjectId)}";
            var answer = await PostAsync(address, body, cancellationToken).ConfigureAwait(false);
            if (answer["error"] != null)
            {
                throw new InvalidOperationException("Wallet: " + answer["error"]);
            }

            return answer;
        }

        private static async Task<JObject> PostAsync(string address, JObject body, CancellationToken cancellationToken)
        {
            using var content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(address, content, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return JObject.Parse(text);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                throw new InvalidOperationException($"{address}: {(int)response.StatusCode} {text}");
            }
        }

        /// <summary>
        /// The wallet's options as ConnectionOptions rows, so the next start loads them; those of the
        /// Credential group only with Save credentials, otherwise the Credential-group rows are
        /// removed and the connection keeps the wallet for this run.
        /// </summary>
        private void StoreWalletOptions(bool builderApproved)
        {
            using var context = Session.Instance.DbContextFactory.GetContext();
            var row = context.Connections.Include(connection => connection.Options).Single(connection => connection.Id == _connection.Id);
            var credentials = ConnectionEditor.CredentialNames(Options);
            if (!Options.SaveCredentials)
            {
                context.ConnectionOptions.RemoveRange(row.Options.Where(option => credentials.Contains(option.Name)).ToList());
            }

            foreach (var (name, value) in new[]
                     {
                         (nameof(HyperliquidConnectionOptions.MainWalletAddress), Options.MainWalletAddress),
                         (nameof(HyperliquidConnectionOptions.ApiWalletAddress), Options.ApiWalletAddress),
                         (nameof(HyperliquidConnectionOptions.ApiWalletPrivateKey), Options.ApiWalletPrivateKey),
                         (nameof(HyperliquidConnectionOptions.EnableTrading), bool.TrueString),
                         (nameof(HyperliquidConnectionOptions.BuilderFeeApproved), builderApproved.ToString())
                     })
            {
                if (!Options.SaveCredentials && credentials.Contains(name))
                {
                    continue;
                }

                var option = row.Options.FirstOrDefault(candidate => candidate.Name == name);
                if (option == null)
                {
                    row.Options.Add(option = new ConnectionOption { Name = name });
                }

                option.Value = value;
            }

            context.SaveChanges();
        }
    }
}
