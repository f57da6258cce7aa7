/*
 * Adapts a DxFeed client to the provider interface used by the rest of the core: it builds the
 * client lazily, runs the connect and disconnect cycle, and passes instrument and history queries
 * through to the client. Connect copies the user name and password from the connection options
 * into static fields before it first reads Client, so a client built during that connect uses
 * them. Connection progress is reported to the session as status transitions, and success is
 * marked only once the client's combined subscription runs its callback. The query methods return
 * an empty sequence whenever the client's reply is not of the expected response type.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Authentication;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.DxFeed.Models;
using GalteVan.Core.DataProviders.DxFeed.Models.Request;
using GalteVan.Core.DataProviders.DxFeed.Models.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.DxFeed
{
    public class DxFeed : ConnectionBase, IDataProvider
    {
        private IDataProviderClient _client;
        private DxFeedConnectionOptions _options;
        
        /// <summary>
        /// These credentials are static, so every instance shares them; each Connect overwrites the
        /// user name and password with the values from its own options.
        /// </summary>
        private static readonly string _apiKey = "YOUR_API_KEY";
        private static string _password = "TEST";
        private static string _userName = "TEST";

        /// <summary>
        /// Emptied on every Disconnect call, whether or not the provider was connected.
        /// </summary>
        public Dictionary<string, double?> ProductMultipliers = new Dictionary<string, double?>();

        public DxFeed()
        {
            InstrumentType = typeof(DxFeedInstrument);
        }

        public static string ServerAddress { get; set; }

        /// <summary>
        /// Built on first read from the static credentials as they stand at that moment; later
        /// credential changes do not reach a client that already exists. Its server is the
        /// connection's Server option, taken again at each connect.
        /// </summary>
        public override IDataProviderClient Client
        {
            get
            {
                if (_client == null)
                {
                    _client = new DxFeedClient(new ClientConfiguration
                    {
                        ApiKey = _apiKey, UserName = _userName, Password = _password,
                        ServerName = ((DxFeedConnectionOptions)Options).ServerAddress
                    }, null, false);
                }

                return _client;
            }
        }

        public override bool IsLocalPaperSupported => true;

        public override bool IsServerPaperSupported => false;

        public override bool IsBrokerSupported => false;

        public async Task<IEnumerable<object>> GetInstruments()
        {
            var response = await Client.GetInstruments(new GetInstrumentsRequest()) as InstrumentsResponse;
            // The as cast yields null both for a null reply and for a reply of another type, so
            // callers get an empty sequence, never null.
            return response != null ? response.Instruments : Enumerable.Empty<DxFeedInstrument>();
        }

        public async Task<IEnumerable<object>> FindInstruments(IRequest request)
        {
            var response = await Client.FindInstruments(request) as InstrumentsResponse;
            return response != null ? response.Instruments : Enumerable.Empty<DxFeedInstrument>();
        }

        public async Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request)
        {
            var response = await Client.GetHistoricalData(request) as HistoricalDataResponse;
            return response != null ? response.Candles : Enumerable.Empty<IHistoricalCandle>();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; the outcome shows up only through
        /// IsConnected and the session status events.
        /// </summary>
        public override async void Connect()
        {
            _options = (DxFeedConnectionOptions)Options;

            _userName = _options.UserName;
            _password = _options.Password;

            try
            {
                // Connecting is reported before any network call, so both failure paths below
                // report the reverse transition back to Disconnected.
                Session.Instance.ConnectionStatusChanged(GalteVan.Core.Enums.ConnectionStatus.Disconnected, GalteVan.Core.Enums.ConnectionStatus.Connecting, Id, null);
                // The client's own server, as the Server option stands at this connect.
                Client.ServerName = _options.ServerAddress;
                if (await Client.Connect(new GetTokenRequest() { Login = _userName, Password = _password }))
                {
                    // The open charts and the local paper account subscribe again as the connect is
                    // reported; the feed is subscribed once all are in, so each gets its replay.
                    ((DxFeedClient)Client).SubscribeTogether(() => IsConnected = true);
                    LogController.Print("DxFeed successfully connected!", true);
                }
                else
                {
                    Session.Instance.ConnectionStatusChanged(GalteVan.Core.Enums.ConnectionStatus.Connecting, GalteVan.Core.Enums.ConnectionStatus.Disconnected, Id, null);
                    // IsConnected is set and announced explicitly here, whereas the success path
                    // sets it only from the subscription callback.
                    IsConnected = false;
                    OnPropertyChanged("IsConnected");
                    LogController.Print("DxFeed not connected: " + Client.Message, true);
                }
            }
            catch (Exception exc)
            {
                Session.Instance.ConnectionStatusChanged(GalteVan.Core.Enums.ConnectionStatus.Connecting, GalteVan.Core.Enums.ConnectionStatus.Disconnected, Id, null);
                IsConnected = false;
                OnPropertyChanged("IsConnected");
                LogController.Print("DxFeed not connected: " + exc.Message, true);
            }
        }

        public override void Disconnect()
        {
            // The client is told to disconnect only when this provider believes it is connected.
            if (IsConnected)
            {
                IsConnected = false;
                Client?.Disconnect();
            }

            ProductMultipliers.Clear();
        }

        public override IInstrumentManager CreateInstrumentManager()
        {
            return new DxFeedInstrumentManager(this);
        }
    }
}
