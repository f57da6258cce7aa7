/*
 * A Binance data-provider connection that builds its client lazily from the connection options,
 * connects that client on a background task while reporting status transitions to the session, and
 * forwards instrument and historical-data requests to it. Disconnect drops the client, so the next
 * Client access rebuilds it from the options as they stand then, and unsubscribes the account tied
 * to this connection.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Binance;
using GalteVan.Core.DataProviders.Binance.Models;
using GalteVan.Core.DataProviders.Binance.Models.Response;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Binance{
    public class Binance : ConnectionBase,  IDataProvider
    {
        private string _apiKey;
        private string _secretKey;
        private IDataProviderClient _client;
     
        private bool _isBrokerSupported = false;
        private bool _isServerPaperSupported = false;
        /// <summary>
        /// Connect refreshes this on every call, while the Client getter fills it only when it is
        /// still null.
        /// </summary>
        private BinanceConnectionOptions _options;

        public Binance() {

            InstrumentType = typeof(BinanceInstrument);
        }

        public override IDataProviderClient Client
        {
            get
            {
            
                // The client is rebuilt on first access and after Disconnect clears it. Options
                // must be a BinanceConnectionOptions or the cast throws InvalidCastException.
                // Credentials go in as API key and secret with empty user name and password, and
                // the testnet and Binance.US flags are passed through.
                if (_client == null)
                {
                    if (_options == null)
                        _options = (BinanceConnectionOptions)Options;
                    _client = new BinanceClient(new ClientConfiguration() { UserName = "", Password = "", ApiKey = _options.APIKey, SecretKey = _options.APISecret, ServerName = _options.ServerName, ConnectionId = Id }, null, _options.UseTestnet, _options.UseBinanceUS);
                }
                return _client;
            }
        }

        public override bool IsLocalPaperSupported => true;

        public override bool IsServerPaperSupported => _isServerPaperSupported;

        public override bool IsBrokerSupported => _isBrokerSupported;

       

        public async Task<IEnumerable<object>> GetInstruments()
        {
            // The as-cast turns a null or differently typed response into null, which falls
            // through to an empty sequence.
            var response = await Client.GetInstruments() as InstrumentsResponse;
            if (response != null)
                return response.Instruments;
            return Enumerable.Empty<BinanceInstrument>();
        }
        public async Task<IEnumerable<object>> FindInstruments(IRequest request)
        {
            // Returns an empty sequence for any request, without calling the client.
            return Enumerable.Empty<BinanceInstrument>();
        }
        public async Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request)
        {
            var response = await Client.GetHistoricalData(request) as HistoricalDataResponse;
            if (response != null)
                return response.Candles;
            return Enumerable.Empty<IHistoricalCandle>();
        }
        /// <summary>
        /// Being async void, callers cannot await this or see its exceptions, so all failures are
        /// caught and logged here. An existing client keeps the credentials it was built with; only
        /// its server name is refreshed.
        /// </summary>
        public async override void Connect() {

            _options = (BinanceConnectionOptions)Options;
            _apiKey = _options.APIKey;
            _secretKey = _options.APISecret;
            _isServerPaperSupported = false;
            _isBrokerSupported = false;
            try
            {
                Session.Instance.ConnectionStatusChanged(ConnectionStatus.Disconnected, ConnectionStatus.Connecting, Id);
                // The client's own server, as the Server option stands at this connect.
                Client.ServerName = _options.ServerName;
                // Client.Connect runs on a thread-pool task so the caller's thread is not held
                // while it connects.
                var result = await Task.Run(() => Client.Connect());
                if (result)
                {
                    IsConnected = true;
                    OnPropertyChanged("IsConnected");

                    LogController.Print("Binance successfully connected!", true);
                 
                }
                else
                {
                    // A failed attempt reverses the Connecting transition; IsConnected keeps its
                    // earlier value but listeners are still notified.
                    Session.Instance.ConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected, Id);
                    OnPropertyChanged("IsConnected");

                    LogController.Print("Binance not connected: " + Client.Message, true);
                }
            }
            catch (Exception ex) {
                Session.Instance.ConnectionStatusChanged(ConnectionStatus.Connecting, ConnectionStatus.Disconnected, Id);
                OnPropertyChanged("IsConnected");

                LogController.Print("Binance not connected: " + ex.Message, true);
            }
        }
        
        public override void Disconnect()
        {
            // When not connected, nothing is released and the current client is kept.
            if (IsConnected)
            {
                IsConnected = false;
                Client?.Disconnect();
                _client = null;

                // Only the first account whose Connection is this instance is unsubscribed; with
                // no match, nothing happens.
                var account = Session.Instance.Accounts.FirstOrDefault(x => x.Connection == this);
                account?.UnsubscribeServer(this);
            }

        }
        public override IInstrumentManager CreateInstrumentManager()
        {
            return new BinanceInstrumentManager(this);
        }
    }
}
