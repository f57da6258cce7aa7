using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Response;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    /// <summary>
    /// Connection for the exchange. Broker support is granted only after a wallet check, and live
    /// trading also depends on agent-wallet and builder-fee approval; market data and local paper
    /// trading work without a wallet.
    /// </summary>
    public class Hyperliquid : ConnectionBase, IDataProvider
    {
        private IDataProviderClient? _client;
        private bool _isBrokerSupported;
        private bool _isServerPaperSupported;
        private HyperliquidConnectionOptions? _options;
        private GalteVan.Core.DataProviders.Hyperliquid.BuilderCodeTracker? _revenueTracker;

        public Hyperliquid()
        {
            InstrumentType = typeof(HyperliquidInstrument);
        }

        /// <summary>
        /// Built on first use so it picks up the options current at that moment. DisconnectAsync
        /// clears the field, so the next access after a disconnect builds a fresh client.
        /// </summary>
        public override IDataProviderClient Client
        {
            get
            {
                if (_client == null)
                {
                    // Options are cached on first use; later edits only take effect through the
                    // methods that reassign this field.
                    _options ??= (HyperliquidConnectionOptions)Options;

                    _client = new HyperliquidClient(
                        new ClientConfiguration { ConnectionId = Id },
                        _options
                    );
                }

                return _client;
            }
        }

        public override bool IsLocalPaperSupported => true;

        public override bool IsServerPaperSupported => _isServerPaperSupported;

        public override bool IsBrokerSupported => _isBrokerSupported;

        public GalteVan.Core.DataProviders.Hyperliquid.BuilderCodeTracker RevenueTracker
            => _revenueTracker ??= new GalteVan.Core.DataProviders.Hyperliquid.BuilderCodeTracker("YOUR_BUILDER_WALLET_ADDRESS", 10);

        public bool IsBuilderFeeConfigured => HyperliquidSettings.IsBuilderConfigured;

        public bool IsBuilderFeeApproved { get; private set; }

        /// <summary>
        /// True only when the socket is connected, trading is enabled and a wallet check has
        /// passed. Each of the three can change on its own, so callers raise its change notice
        /// alongside the others.
        /// </summary>
        public bool IsWalletConnected => IsConnected && (_options?.EnableTrading ?? false) && _isBrokerSupported;

        /// <summary>
        /// Called after the wallet flow finishes. It pushes the approval state into the options, so
        /// it survives the next ConnectAsync, and into any live client without reconnecting.
        /// </summary>
        public void MarkWalletTradingReady(bool builderFeeApproved)
        {
            // Prefers the current Options and falls back to the cached copy when Options is not of
            // the exchange's options type.
            _options = Options as HyperliquidConnectionOptions ?? _options;
            if (_options != null)
            {
                _options.BuilderFeeApproved = builderFeeApproved;
            }

            IsBuilderFeeApproved = builderFeeApproved;
            // Broker support here needs a full main address plus API key pair. The address-only
            // mode that ConnectAsync accepts does not qualify.
            _isBrokerSupported = (_options?.EnableTrading ?? false) && EvmWalletValidator.HasValidApiWalletCredentials(_options.MainWalletAddress, _options.ApiWalletPrivateKey);
            if (_client is HyperliquidClient hyperliquidClient)
            {
                hyperliquidClient.RefreshTradingCredentials();
                // The wallet flow has already approved the agent, so the client is told not to
                // request approval again.
                hyperliquidClient.MarkAgentWalletApprovedFromWalletConnect();
                hyperliquidClient.MarkBuilderFeeApproved(builderFeeApproved);
            }
            // Accounts must be resynced before the change notices so listeners see capabilities
            // that match the new flags.
            SyncAccountsWithCapabilities();
            OnPropertyChanged(nameof(IsBuilderFeeApproved));
            OnPropertyChanged(nameof(IsBrokerSupported));
            OnPropertyChanged(nameof(IsWalletConnected));
        }

        /// <summary>
        /// Wipes every stored wallet credential, so the next connect runs with market data only
        /// until a wallet is connected again.
        /// </summary>
        public void ClearWalletTrading()
        {
            _options = Options as HyperliquidConnectionOptions ?? _options;
            if (_options != null)
            {
                _options.EnableTrading = false;
                _options.MainWalletAddress = string.Empty;
                _options.ApiWalletAddress = string.Empty;
                _options.ApiWalletPrivateKey = string.Empty;
                _options.BuilderFeeApproved = false;
            }

            _isBrokerSupported = false;
            IsBuilderFeeApproved = false;
            SyncAccountsWithCapabilities();
            OnPropertyChanged(nameof(IsBuilderFeeApproved));
            OnPropertyChanged(nameof(IsBrokerSupported));
            OnPropertyChanged(nameof(IsWalletConnected));
        }

        public async Task<IEnumerable<object>> GetInstruments()
        {
            var response = await Client.GetInstruments() as InstrumentsResponse;
            if (response != null)
            {
                return response.Instruments;
            }

            return Enumerable.Empty<HyperliquidInstrument>();
        }

        /// <summary>
        /// Search is not supported; it always returns an empty list.
        /// </summary>
        public Task<IEnumerable<object>> FindInstruments(IRequest request)
        {
            return Task.FromResult(Enumerable.Empty<HyperliquidInstrument>().Cast<object>());
        }

        public async Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request)
        {
            var response = await Client.GetHistoricalData(request) as HistoricalDataResponse;
            if (response != null)
            {
                return response.Candles;
            }

            return Enumerable.Empty<IHistoricalCandle>();
        }

        /// <summary>
        /// Fire-and-forget wrapper. Failures are reported through status changes and the log, not
        /// by throwing.
        /// </summary>
        public override void Connect()
        {
            ConnectAsync().FireAndForget();
        }

        public override async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            // A manual disconnect blocks every later connect attempt until the base class clears
            // that flag.
            if (IsManualDisconnectRequested)
            {
                LogController.PrintDebug($"[HYPERLIQUID] Connect ignored for {Name} because disconnect was requested.");
                return;
            }

            MarkConnectRequested();
            // Capabilities are reset at the start of every attempt, so a failed reconnect never
            // keeps broker support from an earlier session.
            _options = (HyperliquidConnectionOptions)Options;
            _isServerPaperSupported = false;
            _isBrokerSupported = false;
            IsBuilderFeeApproved = _options?.BuilderFeeApproved ?? false;

            try
            {
                Session.Instance.ConnectionStatusChanged(
                    ConnectionStatus.Disconnected,
                    ConnectionStatus.Connecting,
                    Id,
                    "Connect requested."
                );

                // Three wallet states. A main address with a matching API key enables trading. A
                // main address alone allows balance reads only. Anything else connects market data
                // only.
                if (_options?.EnableTrading == true)
                {
                    if (EvmWalletValidator.HasValidApiWalletCredentials(_options.MainWalletAddress, _options.ApiWalletPrivateKey))
                    {
                        var mainAddress = EvmWalletValidator.NormalizeAddress(_options.MainWalletAddress);
                        var apiPrivateKey = EvmWalletValidator.NormalizePrivateKey(_options.ApiWalletPrivateKey);
                        var apiAddress = EvmWalletValidator.DeriveAddressFromPrivateKey(apiPrivateKey);

                        var wallet = new WalletInfo
                        {
                            Address = mainAddress,
                            ApiWalletPrivateKey = apiPrivateKey,
                            ApiWalletAddress = apiAddress,
                            IsConnected = true,
                            BuilderFeeApproved = _options.BuilderFeeApproved
                        };

                        // The normalized values are written back so later checks and the client
                        // read the same canonical strings.
                        _options.MainWalletAddress = wallet.Address;
                        _options.ApiWalletAddress = wallet.ApiWalletAddress;
                        _options.ApiWalletPrivateKey = wallet.ApiWalletPrivateKey;
                        _isBrokerSupported = true;

                        LogController.Print($"Hyperliquid wallet connected: main {EvmWalletValidator.ShortAddress(wallet.Address)}, trading key {EvmWalletValidator.ShortAddress(wallet.ApiWalletAddress)} saved.", true);
                    }
                    else if (EvmWalletValidator.IsValidAddress(_options.MainWalletAddress))
                    {
                        _options.MainWalletAddress = EvmWalletValidator.NormalizeAddress(_options.MainWalletAddress);
                        _isBrokerSupported = true;

                        LogController.Print($"Hyperliquid wallet connected for account balance: {EvmWalletValidator.ShortAddress(_options.MainWalletAddress)}. Agent wallet approval is required for live trading.", true);
                    }
                    else
                    {
                        LogController.Print("Hyperliquid wallet approval is required for live trading. Market data and local simulation will connect without opening WalletConnect.", true);
                    }
                }

                // Client.Connect is synchronous, so it runs on the pool to keep the calling thread
                // free. The token only stops the task from starting; it cannot abort a connect
                // already running.
                var connected = await Task.Run(() => Client.Connect(), cancellationToken);

                if (connected)
                {
                    // A disconnect or cancel may arrive while the connect is in flight. The new
                    // session is torn down at once instead of being marked connected.
                    if (IsManualDisconnectRequested || cancellationToken.IsCancellationRequested)
                    {
                        await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
                        return;
                    }

                    if (_options?.EnableTrading == true)
                    {
                        // Starts as true so the address-only mode, which has no key to approve,
                        // still reaches the builder-fee branch.
                        bool agentWalletApproved = true;
                        if (Client is HyperliquidClient hyperliquidClient)
                        {
                            hyperliquidClient.RefreshTradingCredentials();
                            hyperliquidClient.MarkBuilderFeeApproved(IsBuilderFeeApproved);
                            if (EvmWalletValidator.HasValidApiWalletCredentials(_options.MainWalletAddress, _options.ApiWalletPrivateKey))
                            {
                                agentWalletApproved = await hyperliquidClient.EnsureAgentWalletApprovedAsync();
                                _isBrokerSupported = agentWalletApproved;
                                // Without an approved agent, any builder approval on record is
                                // meaningless, so it is cleared everywhere, including the saved
                                // options.
                                if (!agentWalletApproved)
                                {
                                    IsBuilderFeeApproved = false;
                                    _options.BuilderFeeApproved = false;
                                    hyperliquidClient.MarkBuilderFeeApproved(false);
                                }
                            }
                        }

                        if (agentWalletApproved && HyperliquidSettings.IsBuilderConfigured)
                        {
                            if (Client is HyperliquidClient hyperliquidClientForBuilder)
                            {
                                // A saved approval is trusted without asking the exchange again.
                                // Only an unapproved state triggers a live approval request.
                                if (_options.BuilderFeeApproved)
                                {
                                    IsBuilderFeeApproved = true;
                                    hyperliquidClientForBuilder.MarkBuilderFeeApproved(true);
                                    LogController.Print("Hyperliquid builder fee approval restored for live wallet trading.", true);
                                }
                                else
                                {
                                    var approved = await hyperliquidClientForBuilder.EnsureBuilderFeeApprovalAsync();
                                    IsBuilderFeeApproved = approved;
                                    // The result is saved to the options so a later reconnect can
                                    // restore it without another request.
                                    _options.BuilderFeeApproved = IsBuilderFeeApproved;
                                    hyperliquidClientForBuilder.MarkBuilderFeeApproved(IsBuilderFeeApproved);
                                    if (IsBuilderFeeApproved)
                                    {
                                        LogController.Print("Hyperliquid builder fee approved for live wallet trading.", true);
                                    }
                                    else
                                    {
                                        LogController.Print($"Hyperliquid builder fee approval check pending: {hyperliquidClientForBuilder.Message}", true);
                                    }
                                }
                            }
                        }
                        else if (agentWalletApproved && !HyperliquidSettings.IsBuilderConfigured)
                        {
                            if (Client is HyperliquidClient hyperliquidClientForBuilder)
                            {
                                hyperliquidClientForBuilder.MarkBuilderFeeApproved(false);
                            }

                            LogController.Print("Hyperliquid builder wallet is not configured; live wallet trading is disabled until builder fee approval can run.", true);
                        }
                    }

                    SetConnectionStatusReason("Hyperliquid client connect completed.");
                    // Set only after every approval step, so listeners never see a connected state
                    // with stale capability flags.
                    IsConnected = true;
                    LogController.Print("Hyperliquid successfully connected!", true);
                    // With the accounts listening, a trading wallet starts order routing (which
                    // loads the account state), an address alone only the account state.
                    if (_options?.EnableTrading == true && Client is HyperliquidClient accountClient)
                    {
                        if (EvmWalletValidator.HasValidApiWalletCredentials(_options.MainWalletAddress, _options.ApiWalletPrivateKey))
                        {
                            if (!await accountClient.SubscribeToOrderRouting(null))
                                LogController.Print($"Hyperliquid order routing not subscribed: {accountClient.Message}", true);
                        }
                        else if (EvmWalletValidator.IsValidAddress(_options.MainWalletAddress))
                        {
                            await accountClient.InitAccount();
                        }
                    }
                    OnPropertyChanged(nameof(IsBuilderFeeApproved));
                    OnPropertyChanged(nameof(IsBrokerSupported));
                    OnPropertyChanged(nameof(IsWalletConnected));
                }
                else
                {
                    var reason = string.IsNullOrWhiteSpace(Client.Message)
                        ? "Hyperliquid client returned false without an error message."
                        : Client.Message;

                    Session.Instance.ConnectionStatusChanged(
                        ConnectionStatus.Connecting,
                        ConnectionStatus.Disconnected,
                        Id,
                        reason
                    );
                    // IsConnected was never set on this path. The notices are raised anyway so
                    // bound views refresh after the attempt ends.
                    OnPropertyChanged(nameof(IsConnected));
                    OnPropertyChanged(nameof(IsWalletConnected));
                    LogController.Print("Hyperliquid not connected: " + reason, true);
                }
            }
            catch (Exception ex)
            {
                Session.Instance.ConnectionStatusChanged(
                    ConnectionStatus.Connecting,
                    ConnectionStatus.Disconnected,
                    Id,
                    ex.Message
                );
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(IsWalletConnected));
                LogController.Print("Hyperliquid not connected: " + ex.Message, true);
            }
        }

        public override void Disconnect()
        {
            DisconnectAsync().FireAndForget();
        }

        /// <summary>
        /// The field is detached before any await, so Client builds a new instance and a concurrent
        /// caller cannot reuse the one being torn down.
        /// </summary>
        public override async Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            var client = _client;
            _client = null;

            if (IsConnected)
            {
                IsConnected = false;
            }

            // Disposing is assumed to include disconnecting. Disconnect is called only on clients
            // that are not disposable.
            if (client is IDisposable disposableClient)
            {
                await Task.Run(disposableClient.Dispose, cancellationToken).ConfigureAwait(false);
            }
            else if (client != null)
            {
                await client.Disconnect().WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Every account bound to this connection stops listening to the dropped client.
            foreach (var account in Session.Instance.Accounts.Where(x => x.Connection == this).ToList())
                account.UnsubscribeServer(this);
            IsBuilderFeeApproved = false;
            OnPropertyChanged(nameof(IsBuilderFeeApproved));
            OnPropertyChanged(nameof(IsWalletConnected));
        }

        public override IInstrumentManager CreateInstrumentManager()
        {
            return new HyperliquidInstrumentManager(this);
        }
    }
}
