/*
 * Connects the app to KuCoin and keeps its broker accounts in step with what the credentials may
 * trade. The client is built lazily from the connection options and rebuilt whenever a signature
 * of those options changes. Client, DisconnectAsync, ApplySavedConnectionOptions and
 * ResetClientAsync share _client and _clientOptionsSignature. ConnectAsync connects the client,
 * validates private access and applies the resulting capabilities, then marks the connection live.
 * After that it creates scoped Spot and Futures broker accounts, loads their balances and
 * subscribes to order routing. A change of options while connected triggers a full disconnect and
 * reconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Kucoin;

public class Kucoin : ConnectionBase, IDataProvider
{
	IDataProviderClient _client;
	/// <summary>
	/// Signature of the options the current client was built from; Client compares it with a fresh
	/// signature to decide whether to rebuild.
	/// </summary>
	string _clientOptionsSignature;
	bool _isBrokerSupported = false;
	bool _isServerPaperSupported = false;
	/// <summary>
	/// Set once capabilities are applied; from then on ShouldCreateCapabilityAccount refuses Broker
	/// accounts, which come from EnsureScopedBrokerAccount instead.
	/// </summary>
	bool _useScopedBrokerAccounts;
	KucoinConnectionOptions _options;
	KucoinPrivateCapabilities _privateCapabilities = KucoinPrivateCapabilities.None;

	public Kucoin()
	{
		InstrumentType = typeof(KucoinInstrument);
	}

	/// <summary>
	/// Rebuilds the client whenever the options signature differs from the stored one, e.g. after
	/// the API secret is edited; the old client is reset in the background, not awaited. Options
	/// must be a KucoinConnectionOptions or the cast throws.
	/// </summary>
	public override IDataProviderClient Client
	{
		get
		{
			var options = (KucoinConnectionOptions)Options;
			var optionsSignature = BuildClientOptionsSignature(options);
			if (_client is null || !string.Equals(_clientOptionsSignature, optionsSignature, StringComparison.Ordinal))
			{
				ResetClient();
				_options = options;
				_client = new KucoinClient(new ClientConfiguration
				{
					ConnectionId = Id
				}, _options);
				_clientOptionsSignature = optionsSignature;
			}

			return _client;
		}
	}

	/// <summary>
	/// Local paper trading is offered regardless of credentials, while server paper and broker
	/// support start false and are set by ConnectAsync and ApplyPrivateCapabilities.
	/// </summary>
	public override bool IsLocalPaperSupported => true;

	public override bool IsServerPaperSupported => _isServerPaperSupported;

	public override bool IsBrokerSupported => _isBrokerSupported;

	public KucoinPrivateCapabilities PrivateCapabilities => _privateCapabilities;

	protected override bool ShouldCreateCapabilityAccount(AccountType accountType)
		=> accountType != AccountType.Broker || !_useScopedBrokerAccounts;

	/// <summary>
	/// A null capability set is treated as None, which turns broker support off. Accounts are only
	/// created while connected, which is why ConnectAsync calls this again after setting
	/// IsConnected. Futures trading yields two accounts, one settled in USDT and one in USDC.
	/// </summary>
	internal void ApplyPrivateCapabilities(KucoinPrivateCapabilities capabilities)
	{
		_privateCapabilities = capabilities ?? KucoinPrivateCapabilities.None;
		_useScopedBrokerAccounts = true;
		_isBrokerSupported = _privateCapabilities.HasTradingCapability;
		if (IsConnected && _isBrokerSupported)
		{
			if (_privateCapabilities.CanTradeSpot)
				EnsureScopedBrokerAccount(KucoinMarketType.Spot);
			if (_privateCapabilities.CanTradeFutures)
			{
				EnsureScopedBrokerAccount(KucoinMarketType.Futures, "USDT");
				EnsureScopedBrokerAccount(KucoinMarketType.Futures, "USDC");
			}
		}

		OnPropertyChanged(nameof(PrivateCapabilities));
		OnPropertyChanged(nameof(IsBrokerSupported));
	}

	/// <summary>
	/// Futures without a settlement default to USDT, and a settlement that
	/// NormalizeFuturesSettlement rejects with null throws InvalidOperationException. The legacy
	/// migration runs first, so an old futures account already carries the target scope when
	/// EnsureScopedAccount looks for it.
	/// </summary>
	internal Account EnsureScopedBrokerAccount(KucoinMarketType marketType, string settlementCurrency = null)
	{
		if (marketType == KucoinMarketType.Futures)
		{
			var normalizedSettlement = KucoinProviderScopes.NormalizeFuturesSettlement(settlementCurrency ?? "USDT");
			if (normalizedSettlement == null)
				throw new InvalidOperationException($"KuCoin Futures settlement '{settlementCurrency ?? "unknown"}' is unsupported.");

			var scope = KucoinProviderScopes.ForFuturesSettlement(normalizedSettlement);
			MigrateLegacyFuturesAccountToUsdt(scope, normalizedSettlement);
			return EnsureScopedAccount(AccountType.Broker, scope, $"{Name} Futures {normalizedSettlement}");
		}
		// Spot uses the fixed scope key that RefreshBrokerAccountSummary also looks up.
		return EnsureScopedAccount(AccountType.Broker, "kucoin:spot", $"{Name} Spot");
	}

	/// <summary>
	/// Only the USDT scope inherits accounts stored under the old unsplit "kucoin:futures" key. If
	/// no account holds the target scope yet, the first legacy account is renamed to it; every
	/// other legacy account is deactivated and disconnected. Example: two legacy accounts and no
	/// USDT account leave one renamed USDT account and one inactive one; if a USDT account already
	/// exists, both are deactivated.
	/// </summary>
	void MigrateLegacyFuturesAccountToUsdt(string targetScope, string settlementCurrency)
	{
		if (!string.Equals(settlementCurrency, "USDT", StringComparison.OrdinalIgnoreCase))
			return;

		var accounts = GalteVan.Core.Classes.Session.Instance.Accounts
			.Where(account => account.Connection?.Id == Id &&
				account.AccountType == AccountType.Broker &&
				string.Equals(account.ProviderScopeKey, "kucoin:futures", StringComparison.OrdinalIgnoreCase))
			.ToList();
		if (accounts.Count == 0) return;

		if (!GalteVan.Core.Classes.Session.Instance.Accounts.Any(account => account.Connection?.Id == Id &&
			account.AccountType == AccountType.Broker &&
			string.Equals(account.ProviderScopeKey, targetScope, StringComparison.OrdinalIgnoreCase)))
		{
			var account = accounts[0];
			account.ProviderScopeKey = targetScope;
			account.ProviderDisplayName = Name + " Futures USDT";
			account.ExternalAccountCurrency = "USDT";
			account.RefreshDisplayMetadata();
			accounts.RemoveAt(0);
		}
		foreach (var account in accounts)
		{
			account.IsActive = false;
			account.Disconnect();
		}
	}

	/// <summary>
	/// Re-reads capabilities from the client, and reading Client may rebuild it if the options
	/// changed. A client of another type yields None and disables broker trading. Account sync runs
	/// only while connected; the balance refresh follows either way.
	/// </summary>
	public async Task MarkPrivateAccountAccessValidated()
	{
		if (Client is KucoinClient kucoinClient)
			ApplyPrivateCapabilities(kucoinClient.PrivateCapabilities);
		else
			ApplyPrivateCapabilities(KucoinPrivateCapabilities.None);

		if (IsConnected)
			SyncAccountsWithCapabilities();
		await RefreshBrokerAccountSummary();
		Session.Instance.ActiveAccounts.Refresh();
		OnPropertyChanged(nameof(IsBrokerSupported));
	}

	/// <summary>
	/// Does nothing unless broker trading is enabled. Each summary is mapped to its scope key, and
	/// only accounts that already exist for that scope are updated; this method never creates
	/// accounts. Failures are logged and swallowed, so callers such as ConnectAsync carry on.
	/// </summary>
	public async Task RefreshBrokerAccountSummary()
	{
		if (!_isBrokerSupported || Client is not KucoinClient kucoinClient)
			return;

		try
		{
			var summaries = await kucoinClient.GetAccountSummaries();
			// An empty list returns before the active accounts are refreshed.
			if (summaries.Count == 0)
				return;

			foreach (var summary in summaries)
			{
				var isFutures = string.Equals(summary.AccountType, "futures", StringComparison.OrdinalIgnoreCase);
				var futuresSettlement = isFutures ? KucoinProviderScopes.NormalizeFuturesSettlement(summary.Currency) : null;
				// A futures summary whose currency is not a supported settlement is skipped with a
				// log line instead of being matched to any account.
				if (isFutures && futuresSettlement == null)
				{
					LogController.Print($"KuCoin Futures account summary ignored: settlement '{summary.Currency ?? "unknown"}' is unsupported.", true);
					continue;
				}

				var scope = isFutures ? KucoinProviderScopes.ForFuturesSettlement(futuresSettlement) : "kucoin:spot";
				var account = Session.Instance.Accounts.FirstOrDefault(x =>
					x.Connection == this &&
					x.AccountType == AccountType.Broker &&
					string.Equals(x.ProviderScopeKey, scope, StringComparison.OrdinalIgnoreCase));
				if (account is null)
					continue;

				// A blank account id falls back to "Futures-" plus the normalized settlement for
				// futures, or to the summary's account type for spot. The reported balance becomes
				// StartingCapital.
				account.ExternalAccountId = string.IsNullOrWhiteSpace(summary.AccountId) ? (isFutures ? $"Futures-{futuresSettlement}" : summary.AccountType) : summary.AccountId;
				account.ExternalAccountCurrency = summary.Currency;
				account.ExternalAvailableBalance = summary.AvailableBalance;
				account.StartingCapital = summary.Balance;
				account.RefreshDisplayMetadata();
				LogController.Print($"KuCoin account loaded: {account.TradingDisplayName}, balance {account.BalanceDisplay}.", true);
			}

			Session.Instance.ActiveAccounts.Refresh();
		}
		catch (Exception exception)
		{
			LogController.Print($"KuCoin account summary refresh failed: {exception.Message}", true);
		}
	}

	/// <summary>
	/// Any response that is not an InstrumentsResponse, including null, yields an empty sequence.
	/// </summary>
	public async Task<IEnumerable<object>> GetInstruments()
	{
		if (await Client.GetInstruments(null) is InstrumentsResponse instrumentsResponse)
		{
			return instrumentsResponse.Instruments;
		}
		return Enumerable.Empty<KucoinInstrument>();
	}

	public async Task<IEnumerable<object>> FindInstruments(IRequest request)
	{
		return Enumerable.Empty<KucoinInstrument>();
	}

	public async Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request)
	{
		if (await Client.GetHistoricalData(request) is HistoricalDataResponse historicalDataResponse)
		{
			return historicalDataResponse.Candles;
		}
		return Enumerable.Empty<IHistoricalCandle>();
	}

	/// <summary>
	/// Returns at once; errors are caught and reported inside ConnectAsync.
	/// </summary>
	public override void Connect()
	{
		ConnectAsync().FireAndForget();
	}

	/// <summary>
	/// A pending manual disconnect wins over any connect request. Broker and server paper support
	/// are cleared up front, so a previous session's capabilities never survive a reconnect without
	/// private access.
	/// </summary>
	public override async Task ConnectAsync(CancellationToken cancellationToken = default)
	{
		if (IsManualDisconnectRequested)
		{
			LogController.PrintDebug($"[KUCOIN] Connect ignored for {Name} because disconnect was requested.");
			return;
		}
		MarkConnectRequested();
		_options = (KucoinConnectionOptions)Options;
		_isServerPaperSupported = false;
		_isBrokerSupported = false;

		try
		{
			Session.Instance.ConnectionStatusChanged(ConnectionStatus.Disconnected, ConnectionStatus.Connecting, Id, "Connect requested.");
			// Client.Connect runs on the thread pool, and the token only stops it before it
			// starts. Cancellation is therefore checked again once it returns, and a connection
			// made after a disconnect or cancel is torn down again.
			if (await Task.Run(() => Client.Connect(), cancellationToken))
			{
				if (IsManualDisconnectRequested || cancellationToken.IsCancellationRequested)
				{
					await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
					return;
				}
				if (Client is KucoinClient kucoinClient && kucoinClient.HasPrivateAccessConfiguration())
				{
					var accessOk = await kucoinClient.ValidatePrivateAccountAccess();
					// Failed validation applies None, leaving the connection usable for market
					// data only.
					ApplyPrivateCapabilities(accessOk ? kucoinClient.PrivateCapabilities : KucoinPrivateCapabilities.None);
					LogController.Print(_isBrokerSupported ? "KuCoin private account access validated; live account enabled." :
					"KuCoin connected for market data, but live account is disabled: " + kucoinClient.Message, true);
				}

				SetConnectionStatusReason("KuCoin client connect completed.");
				// IsConnected is set before the second ApplyPrivateCapabilities, because that
				// method creates the scoped accounts only while connected.
				IsConnected = true;
				if (_isBrokerSupported)
				{
					ApplyPrivateCapabilities(_privateCapabilities);
					await RefreshBrokerAccountSummary();
					// The connection's stored instruments are made known first, so orders and
					// positions the streams report resolve to them.
					using (var context = Session.Instance.DbContextFactory.GetContext())
						foreach (var instrument in context.Instruments.Where(x => x.ConnectionId == Id).ToList())
							Session.Instance.Instruments.TryAdd($"{Id}:{instrument.Symbol}", instrument);
					// A failed order-routing subscription is logged but does not undo the
					// connection.
					if (!await Task.Run(() => Client.SubscribeToOrderRouting(null)))
						LogController.Print($"KuCoin order routing not subscribed: {Client.Message}", true);
				}
				OnPropertyChanged(nameof(IsConnected));
				OnPropertyChanged(nameof(IsBrokerSupported));
				LogController.Print("KuCoin successfully connected!", true);
			}
			else
			{
				// Falls back to a fixed text when the client gives no message.
				var reason = string.IsNullOrWhiteSpace(Client.Message) ? "KuCoin client returned false without an error message." : Client.Message;
				Session.Instance.ConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected, Id, reason);
				OnPropertyChanged(nameof(IsConnected));
				LogController.Print("KuCoin not connected: " + reason, true);
			}
		}
		catch (Exception exception)
		{
			// Any exception, including cancellation of the thread-pool connect, reports Connecting
			// to Disconnected.
			Session.Instance.ConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected, Id, exception.Message);
			OnPropertyChanged(nameof(IsConnected));
			LogController.Print("KuCoin not connected: " + exception.Message, true);
		}
	}

	public override void Disconnect()
	{
		DisconnectAsync().FireAndForget();
	}

	/// <summary>
	/// The client is reset before the accounts unsubscribe, and the next Client read builds a fresh
	/// one.
	/// </summary>
	public override async Task DisconnectAsync(CancellationToken cancellationToken = default)
	{
		if (IsConnected)
		{
			IsConnected = false;
		}

		await ResetClientAsync(cancellationToken).ConfigureAwait(false);
		// Every account of this connection stops listening to the client it dropped.
		foreach (var connectedAccount in Session.Instance.Accounts.Where(x => x.Connection == this).ToList())
			connectedAccount.UnsubscribeServer(this);
	}

	/// <summary>
	/// With no client yet, or an unchanged signature, the options are only stored. Otherwise a live
	/// connection is reconnected in the background, and an idle one just drops its client so the
	/// next Client read rebuilds it.
	/// </summary>
	public void ApplySavedConnectionOptions()
	{
		var options = (KucoinConnectionOptions)Options;
		var optionsSignature = BuildClientOptionsSignature(options);
		if (_client is null || string.Equals(_clientOptionsSignature, optionsSignature, StringComparison.Ordinal))
		{
			_options = options;
			return;
		}

		var shouldReconnect = IsConnected;
		LogController.Print("KuCoin connection settings changed; reconnecting market data.", true);
		if (shouldReconnect)
		{
			ReconnectAfterOptionsChangeAsync().FireAndForget();
		}
		else
		{
			ResetClient();
			_options = options;
		}
	}

	/// <summary>
	/// ConnectAsync returns at once while a manual disconnect is marked, so a connect request is
	/// marked after disconnecting and before reconnecting.
	/// </summary>
	async Task ReconnectAfterOptionsChangeAsync()
	{
		try
		{
			MarkManualDisconnectRequested("KuCoin connection settings changed.");
			await DisconnectAsync().ConfigureAwait(false);
			MarkConnectRequested();
			await ConnectAsync().ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			LogController.Print("KuCoin could not reconnect after its settings changed: " + exception.Message, true);
		}
	}

	void ResetClient()
	{
		ResetClientAsync().FireAndForget();
	}

	/// <summary>
	/// The fields are cleared before the old client is shut down, so any Client read during
	/// shutdown builds a new client instead of reusing the stale one. A disposable client is
	/// disposed on the thread pool and not also disconnected, and if disposing throws, Disconnect
	/// is tried instead. Errors only reach the debug log.
	/// </summary>
	async Task ResetClientAsync(CancellationToken cancellationToken = default)
	{
		var client = _client;
		_client = null;
		_clientOptionsSignature = null;
		if (client is null)
		{
			return;
		}

		if (client is IDisposable disposableClient)
		{
			try
			{
				await Task.Run(disposableClient.Dispose, cancellationToken).ConfigureAwait(false);
				return;
			}
			catch (Exception exception)
			{
				LogController.PrintDebug($"[KUCOIN] Error disposing stale client: {exception.Message}");
			}
		}

		try
		{
			await client.Disconnect().WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			LogController.PrintDebug($"[KUCOIN] Error disconnecting stale client: {exception.Message}");
		}
	}

	/// <summary>
	/// Joins every client-relevant option, credentials included, with the U+001F unit separator.
	/// Any change, such as switching UseSandbox or editing the passphrase, gives a different
	/// string; null options give an empty signature.
	/// </summary>
	static string BuildClientOptionsSignature(KucoinConnectionOptions options)
	{
		if (options is null) return string.Empty;
		return string.Join("\u001F",
			options.LoadSpot,
			options.LoadFutures,
			options.UseSandbox,
			options.ServerName ?? string.Empty,
			options.ConnectionType,
			options.AuthMode,
			options.GatewayConnectionId ?? string.Empty,
			options.GatewayCapabilities ?? string.Empty,
			options.BrokerAuthStatus,
			options.ApiKeyVersion,
			options.APIKey ?? string.Empty,
			options.APISecret ?? string.Empty,
			options.APIPassphrase ?? string.Empty);
	}

	public override IInstrumentManager CreateInstrumentManager()
	{
		return new KucoinInstrumentManager(this);
	}
}
