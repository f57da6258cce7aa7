using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.CQG.Models;
using GalteVan.Core.DataProviders.CQG.Models.Request;
using GalteVan.Core.DataProviders.CQG.Models.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.CQG;

/// <summary>
/// The CQG connection: a WebAPI session through CQGClient. A Paper connection trades on CQG's
/// demo (simulated) server, a Real one on the production server, unless the ServerName option
/// names another server. Once logged on it subscribes to order routing, so the orders and
/// positions of the account reach the connection's account.
/// </summary>
public class CQG : ConnectionBase, IDataProvider
{
    private IDataProviderClient _client;

    private CQGConnectionOptions _options;

    public CQG()
    {
        InstrumentType = typeof(CQGInstrument);
    }

    /// <summary>
    /// Made on first use from the options as they are then, and again at each connect while
    /// disconnected.
    /// </summary>
    public override IDataProviderClient Client
    {
        get
        {
            _options ??= (CQGConnectionOptions)Options;
            _client ??= new CQGClient(new ClientConfiguration
            {
                UserName = _options.UserName,
                Password = _options.Password,
                ServerName = _options.ServerName,
                ConnectionId = Id
            }, _options.ConnectionType == ConnectionType.Paper);
            return _client;
        }
    }

    public override bool IsServerPaperSupported => _options?.ConnectionType == ConnectionType.Paper;

    public override bool IsBrokerSupported => _options?.ConnectionType == ConnectionType.Real;

    /// <summary>
    /// The whole symbol list of the server.
    /// </summary>
    public async Task<IEnumerable<object>> GetInstruments()
    {
        return await FindInstruments(new FindInstrumentsRequest());
    }

    /// <summary>
    /// The server's symbol list; the request's type and symbol are left to the caller to filter
    /// by, as the symbol list request takes neither.
    /// </summary>
    public async Task<IEnumerable<object>> FindInstruments(IRequest request)
    {
        var response = await Client.GetInstruments(request) as InstrumentsResponse;
        return response?.Instruments ?? new List<CQGInstrument>();
    }

    public async Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request)
    {
        return [];
    }

    /// <summary>
    /// The full details of one symbol, from its resolution on the server; null when it does not
    /// resolve (the client's Message then says why, where the server said).
    /// </summary>
    public async Task<object> GetInstrumentInfo(InstrumentRequest request)
    {
        var response = await Client.GetInstrument(request) as InstrumentResponse;
        return response?.Instrument;
    }

    /// <summary>
    /// Logs on, then subscribes to order routing. async void: the outcome shows in IsConnected,
    /// the session's status log and the log.
    /// </summary>
    public override async void Connect()
    {
        _options = (CQGConnectionOptions)Options;
        // Options edited since the last client was made (Edit...) are used from this connect.
        if (!IsConnected)
            _client = null;

        try
        {
            Session.Instance.ConnectionStatusChanged(ConnectionStatus.Disconnected, ConnectionStatus.Connecting, Id);
            if (await Task.Run(() => Client.Connect(new ConnectRequest())))
            {
                // Connected first, so the account exists and listens when the order and position
                // snapshots arrive.
                IsConnected = true;
                // The accounts of an earlier connect listen to this connect's client.
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, this)).ToList())
                    account.InitConnection(this);
                LogController.Print("CQG successfully connected!", true);
                if (!await Task.Run(() => Client.SubscribeToOrderRouting(null)))
                    LogController.Print($"CQG order routing not subscribed: {Client.Message}", true);
            }
            else
            {
                Session.Instance.ConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected, Id);
                OnPropertyChanged("IsConnected");
                LogController.Print($"CQG not connected: {Client.Message}", true);
            }
        }
        catch (Exception ex)
        {
            Session.Instance.ConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected, Id);
            OnPropertyChanged("IsConnected");
            LogController.Print($"CQG not connected: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Logs off when connected. The logoff waits for the server's answer off the caller's thread:
    /// Disconnect starts it, DisconnectAsync ends with it.
    /// </summary>
    public override void Disconnect()
    {
        _ = LogOff();
    }

    public override Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        MarkManualDisconnectRequested(null);
        return LogOff();
    }

    private Task LogOff()
    {
        if (!IsConnected)
            return Task.CompletedTask;

        IsConnected = false;
        return Client.Disconnect();
    }

    public override IInstrumentManager CreateInstrumentManager()
    {
        return new CQGInstrumentManager(this);
    }
}
