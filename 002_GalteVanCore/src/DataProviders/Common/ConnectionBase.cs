using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// One configured connection to a provider. Setting IsConnected reports the change to the session
/// (with the reason last given to SetConnectionStatusReason), keeps the connection's accounts in
/// line with what it supports, and, for a connection that asks for it, reconnects after a drop
/// that nobody requested.
/// </summary>
public abstract class ConnectionBase : IConnection, IAsyncConnectionLifecycle, INotifyPropertyChanged
{
    private bool _isConnected;
    private string _statusReason;
    private volatile bool _manualDisconnectRequested;

    public event PropertyChangedEventHandler PropertyChanged;

    public int Id { get; set; }

    public string Name { get; set; }

    public string DataProvider { get; set; }

    public int DataProviderId { get; set; }

    public ConnectionOptionsBase Options { get; set; }

    /// <summary>
    /// The provider's own instrument class, as its instrument lists hold it.
    /// </summary>
    public Type InstrumentType { get; protected set; }

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (_isConnected == value)
                return;

            _isConnected = value;
            if (value)
                Connects++;
            string reason = _statusReason;
            _statusReason = null;
            Session.Instance.ConnectionStatusChanged(
                value ? ConnectionStatus.Disconnected : ConnectionStatus.Connected,
                value ? ConnectionStatus.Connected : ConnectionStatus.Disconnected,
                Id,
                reason);
            OnPropertyChanged();
            SyncAccountsWithCapabilities();

            if (!value && !_manualDisconnectRequested && AutoReconnectOnUnexpectedDisconnect)
            {
                LogController.Print($"Connection {Name} dropped unexpectedly; reconnecting.", true);
                Connect();
            }
        }
    }

    /// <summary>
    /// How many times the connection has connected; a local paper account makes its price feeds
    /// again at each connect, also on a client kept from the session before.
    /// </summary>
    public int Connects { get; private set; }

    public virtual bool IsReadonly => false;

    public virtual bool IsLocalPaperSupported => false;

    public virtual bool IsServerPaperSupported => false;

    public virtual bool IsBrokerSupported => false;

    public virtual IDataProviderClient Client { get; set; }

    /// <summary>
    /// True after a disconnect that the user (or the provider, by a forced logout) asked for, until
    /// the next connect request.
    /// </summary>
    public bool IsManualDisconnectRequested => _manualDisconnectRequested;

    protected virtual bool AutoReconnectOnUnexpectedDisconnect => false;

    public abstract void Connect();

    public abstract void Disconnect();

    public abstract IInstrumentManager CreateInstrumentManager();

    public virtual Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        MarkConnectRequested();
        Connect();
        return Task.CompletedTask;
    }

    public virtual Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        MarkManualDisconnectRequested(null);
        Disconnect();
        return Task.CompletedTask;
    }

    public void MarkConnectRequested()
    {
        _manualDisconnectRequested = false;
    }

    public void MarkManualDisconnectRequested(string reason)
    {
        _manualDisconnectRequested = true;
        if (!string.IsNullOrWhiteSpace(reason))
            _statusReason = reason;
    }

    /// <summary>
    /// The reason reported with the next connection status change.
    /// </summary>
    public void SetConnectionStatusReason(string reason)
    {
        _statusReason = reason;
    }

    /// <summary>
    /// Whether an account of this type is kept for the connection while it supports the type.
    /// </summary>
    protected virtual bool ShouldCreateCapabilityAccount(AccountType accountType) => true;

    /// <summary>
    /// While connected, each account type the connection supports (local paper, server paper,
    /// broker) has an active account, created when missing; accounts of types it no longer
    /// supports are deactivated. Scoped accounts (those with a provider scope key) are left to
    /// EnsureScopedAccount. Nothing changes while disconnected.
    /// </summary>
    protected void SyncAccountsWithCapabilities()
    {
        if (!IsConnected)
            return;

        foreach (var (accountType, supported) in new[]
                 {
                     (AccountType.LocalPaper, IsLocalPaperSupported),
                     (AccountType.ServerPaper, IsServerPaperSupported),
                     (AccountType.Broker, IsBrokerSupported)
                 })
        {
            var accounts = Session.Instance.Accounts
                .Where(account => ReferenceEquals(account.Connection, this) &&
                                  account.AccountType == accountType &&
                                  string.IsNullOrWhiteSpace(account.ProviderScopeKey))
                .ToList();

            if (supported && ShouldCreateCapabilityAccount(accountType))
            {
                var account = accounts.FirstOrDefault();
                if (account == null)
                {
                    account = new Account
                    {
                        AccountType = accountType,
                        LocalId = $"{DataProvider}:{Id}:{accountType}"
                    };
                    // Listening before it is listed: whoever finds the account in the session
                    // then sees every update the client raises from that point on.
                    account.InitConnection(this);
                    Session.Instance.Accounts.Add(account);
                }
                else
                {
                    // Each connect may build a new client; the account follows the current one.
                    account.InitConnection(this);
                }

                account.IsActive = true;
                continue;
            }

            foreach (var account in accounts.Where(account => account.IsActive))
            {
                account.IsActive = false;
                account.Disconnect();
            }
        }
    }

    /// <summary>
    /// The active account of this connection for one provider scope (a market or settlement of
    /// the same login), created under the given display name when missing.
    /// </summary>
    protected Account EnsureScopedAccount(AccountType accountType, string providerScopeKey, string displayName)
    {
        var account = Session.Instance.Accounts.FirstOrDefault(candidate =>
            ReferenceEquals(candidate.Connection, this) &&
            candidate.AccountType == accountType &&
            string.Equals(candidate.ProviderScopeKey, providerScopeKey, StringComparison.OrdinalIgnoreCase));

        if (account == null)
        {
            account = new Account
            {
                AccountType = accountType,
                ProviderScopeKey = providerScopeKey,
                ProviderDisplayName = displayName,
                LocalId = $"{DataProvider}:{Id}:{providerScopeKey}"
            };
            Session.Instance.Accounts.Add(account);
        }

        // Also when already active: after a reconnect the account follows the new client.
        account.InitConnection(this);

        account.IsActive = true;
        return account;
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public override string ToString()
    {
        return Name;
    }
}
