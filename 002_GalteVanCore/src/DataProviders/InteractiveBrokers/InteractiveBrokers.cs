/*
 * Runs an Interactive Brokers connection. Connect copies the stored options into fields, and the
 * Client property then lazily builds an InteractiveBrokersClient from those fields. The connect
 * call runs on a pool thread while session status moves from Disconnected to Connecting and, on
 * failure, back again. Paper or real mode decides both the port used and which capability flag is
 * true. Instrument search is forwarded to the client, and instrument management goes to a separate
 * manager built over this connection.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models.Request;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models.Response;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.InteractiveBrokers;

public class InteractiveBrokers : ConnectionBase, IDataProvider
{
    /// <summary>
    /// This connection's credentials, set by its Connect.
    /// </summary>
    private string _password;

    private string _userName;

    private IDataProviderClient _client;

    /// <summary>
    /// Both flags stay false until the first Connect. After that, exactly one is true when
    /// ConnectionType is Paper or Real, and any other type leaves both false.
    /// </summary>
    private bool _isBrokerSupported;

    private bool _isServerPaperSupported;

    private InteractiveBrokersConnectionOptions _options;

    public InteractiveBrokers()
    {
        InstrumentType = typeof(IBInstrument);
    }

    public override IDataProviderClient Client
    {
        get
        {
            // Cached, and made again at each connect while disconnected. It uses the credentials,
            // paper or real mode and the TWS address ("host:port") as they were when it was made.
            // Reading this before Connect has set _options throws.
            _client ??= new InteractiveBrokersClient(new()
            {
                UserName = _userName,
                Password = _password,
                ServerName = $"{_options.Host}:{(_options.ConnectionType == ConnectionType.Paper ? _options.PaperPort : _options.RealPort)}",
                ConnectionId = Id
            }, _options.ConnectionType == ConnectionType.Paper);
            return _client;
        }
    }

    public override bool IsLocalPaperSupported => false;
    public override bool IsServerPaperSupported => _isServerPaperSupported;

    public override bool IsBrokerSupported => _isBrokerSupported;

    public async Task<IEnumerable<object>> GetInstruments()
    {
        return [];
    }

    public async Task<IEnumerable<object>> FindInstruments(IRequest request)
    {
        // The as cast turns a null result, or any response that is not an InstrumentsResponse,
        // into an empty list rather than an error.
        var response = await Client.FindInstruments(request) as InstrumentsResponse;
        if (response != null)
            return response.Instruments;
        else
            return [];
    }

    public async Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request)
    {
        return [];
    }

    public override async void Connect()
    {
        _options = (InteractiveBrokersConnectionOptions)Options;
        _userName = _options.UserName;
        _password = _options.Password;
        _isServerPaperSupported = _options.ConnectionType == ConnectionType.Paper;
        _isBrokerSupported = _options.ConnectionType == ConnectionType.Real;
        // Options edited since the last client was made (Edit...) are used from this connect.
        if (!IsConnected)
            _client = null;

        try
        {
            // Connecting is reported before the blocking connect starts. Both failure paths later
            // report Connecting back to Disconnected, while success only sets IsConnected here.
            Session.Instance.ConnectionStatusChanged(ConnectionStatus.Disconnected, ConnectionStatus.Connecting, this.Id);
            // Task.Run keeps the synchronous client connect off the calling thread. The Client
            // getter may also first run there, and an exception from it or from Connect surfaces
            // at the await and reaches the catch.
            var connected = await Task.Run(() => Client.Connect(new ConnectRequest()));

            if (connected)
            {
                IsConnected = true;
                LogController.Print("InteractiveBrokers successfully connected!", true);
            }
            else
            {
                Session.Instance.ConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected, this.Id);
                // Raised even though IsConnected did not change, so bound views re-read it after a
                // failed attempt.
                OnPropertyChanged("IsConnected");
                LogController.Print($"InteractiveBrokers not connected: {Client.Message}", true);
            }
        }
        catch (Exception ex)
        {
            Session.Instance.ConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected, this.Id);
            OnPropertyChanged("IsConnected");
            LogController.Print($"InteractiveBrokers not connected: {ex.Message}", true);
        }
    }

    public override void Disconnect()
    {
        if (IsConnected)
        {
            // IsConnected is cleared before the client disconnects. A call made while not
            // connected does nothing.
            IsConnected = false;
            Client?.Disconnect();
        }
    }

    public override IInstrumentManager CreateInstrumentManager()
    {
        // Each call builds a new manager over this connection.
        return new InteractiveBrokersInstrumentManager(this);
    }
}
