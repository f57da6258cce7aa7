/*
 * Connects the charting core to dxFeed in two ways. REST calls for the token, instruments and
 * historical candles go through an API processor that shares this client's RequestClient, and the
 * Authorization header on that client switches from the API key to the token after Connect. Live
 * candles come from one native connection, created on the first subscription, with one native
 * subscription and one LiveEventListener per base symbol; both are kept in dictionaries under the
 * same key. Subscribers of a symbol share that listener's callbacks. The last one to leave tears
 * the pair down, and Disconnect drops every pair.
 */
namespace GalteVan.Core.DataProviders.DxFeed;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Authentication;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Caching;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.DxFeed.Models.Request;
using GalteVan.Core.DataProviders.DxFeed.Models.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Utility;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using Newtonsoft.Json;

public class DxFeedClient : IDataProviderClient
{
    #region >--------------- Properties ------------------<

    /// <summary>
    /// Used as the Bearer value until Connect gets a token, and handed to the DxFeedAPIProcessor
    /// when the constructor builds one.
    /// </summary>
    private readonly string _apiKey;
    private readonly IAPIProcessor _apiProcessor;
    /// <summary>
    /// Keyed by the candle symbol's base symbol in SubscribeToLive, the same key as _subscriptions;
    /// an entry in one has its partner in the other.
    /// </summary>
    private readonly ConcurrentDictionary<string, com.dxfeed.api.IDxCandleListener> _listeners;
    /// <summary>
    /// One instance is shared with the API processor (set at the end of the constructor), so a
    /// header, offset or rate-limit setting made here applies to every REST call.
    /// </summary>
    private readonly RequestClient _requestClient;
    private readonly ConcurrentDictionary<string, com.dxfeed.api.IDxSubscription> _subscriptions;
    /// <summary>
    /// Created on the first live subscribe with the Token current at that moment; set back to null
    /// by Disconnect, so the next subscribe opens a fresh connection.
    /// </summary>
    private com.dxfeed.native.NativeConnection _nativeConnection;
    /// <summary>
    /// While subscribers subscribe together (SubscribeTogether): the symbols of the native
    /// subscriptions made meanwhile, added once every subscriber is in.
    /// </summary>
    private List<(com.dxfeed.api.IDxSubscription Subscription, com.dxfeed.api.candle.CandleSymbol Symbol)> _held;
    /// <summary>
    /// Holds only what the TimestampOffset setter was given; the constructor passes the configured
    /// offset straight to the request client without storing it here.
    /// </summary>
    private TimeSpan _timestampOffset;

    #endregion

    /// <summary>
    /// Checks that the configuration, a non-empty ApiKey, Password and UserName are present. With
    /// no processor passed in, it builds a DxFeedAPIProcessor with the key, secret and a new cache
    /// and applies CacheTime; an injected processor keeps its own cache time. In both cases the
    /// processor's RequestClient is set to this client's.
    /// </summary>
    public DxFeedClient(ClientConfiguration configuration, IAPIProcessor apiProcessor = null, bool isTestMode = false)
    {
        Guard.AgainstNull(configuration);
        Guard.AgainstNullOrEmpty(configuration.ApiKey);
        Guard.AgainstNull(configuration.Password);
        Guard.AgainstNull(configuration.UserName);

        _requestClient = new RequestClient();
        _apiKey = configuration.ApiKey;
        var secret = configuration.SecretKey;

        _requestClient.SetTimestampOffset(configuration.TimestampOffset);
        _requestClient.SetRateLimiting(configuration.EnableRateLimiting);

        // The header starts as the API key and is replaced by the token once Connect succeeds.
        _requestClient.SetAPIKey("Authorization", "Bearer " + _apiKey);
        ServerName = configuration.ServerName;
        IsTestMode = isTestMode;
        _subscriptions = new ConcurrentDictionary<string, com.dxfeed.api.IDxSubscription>();
        _listeners = new ConcurrentDictionary<string, com.dxfeed.api.IDxCandleListener>();

        if (apiProcessor == null)
        {
            _apiProcessor = new DxFeedAPIProcessor(_apiKey, secret, new APICacheManager());
            _apiProcessor.SetCacheTime(configuration.CacheTime);
        }
        else
        {
            _apiProcessor = apiProcessor;
        }

        // Done after the processor is chosen so that both branches end up sharing the same request
        // client.
        _apiProcessor.RequestClient = _requestClient;
    }

    public string Token { get; set; }

    public TimeSpan TimestampOffset
    {
        get => _timestampOffset;
        set
        {
            _timestampOffset = value;
            // Forwarded so every later request uses the new offset.
            _requestClient.SetTimestampOffset(_timestampOffset);
        }
    }

    public bool IsTestMode { get; set; }
    public string Message { get; set; }
    public string ServerName { get; set; }

    /// <summary>
    /// The candles of the request; of a series of seconds, minutes, hours, days or weeks, a candle
    /// closes one bar length after it opens (of months, as the next month opens), and is closed
    /// once that has passed (the one under way is not).
    /// </summary>
    public async Task<IResponse> GetHistoricalData(IRequest request)
    {
        var response = await _apiProcessor.ProcessGetRequest<HistoricalDataResponse>(
            DxFeedEndpoints.MarketData.HistoricalData(request, ServerName), 5000, "file");
        // Only a HistoricalDataRequest with a bar length or month count gets close times; when
        // both are set, BarDuration wins. For example, a 5-minute bar opening at 10:00 gets
        // CloseTime 10:05 and IsClosed once DateTime.UtcNow reaches 10:05, so candle times are
        // compared as UTC. A one-month bar opening on the 1st closes on the 1st of the next month.
        if (request is HistoricalDataRequest history && (history.BarDuration.HasValue || history.BarMonths > 0))
            response.Candles?.ForEach(candle =>
            {
                var close = history.BarDuration is { } duration ? candle.Time + duration : candle.Time.AddMonths(history.BarMonths);
                (candle.CloseTime, candle.IsClosed) = (close, close <= DateTime.UtcNow);
            });
        return response;
    }

    /// <summary>
    /// Same endpoint and response type as GetInstruments, so it returns the full instrument list.
    /// </summary>
    public async Task<IResponse> Get(IRequest request)
    {
        var response =
            await _apiProcessor.ProcessGetRequest<InstrumentsResponse>(DxFeedEndpoints.MarketData.Instruments(request, ServerName), 5000, "file");
        return response;
    }

    public Task<IResponse> TestConnection(IRequest request)
    {
        return null;
    }

    public async Task<IResponse> SubmitOrder(IRequest request)
    {
        return null;
    }

    public Task CancelOrder(IRequest request)
    {
        throw new NotImplementedException();
    }

    public Task ChangeOrder(IRequest request)
    {
        throw new NotImplementedException();
    }

    public EventHandler<IResponse> OrderStatusChanged { get; set; }
    public EventHandler<IResponse> PositionChanged { get; set; }
    public EventHandler<IResponse> AccountChanged { get; set; }

    public async Task<IResponse> GetInstruments(IRequest request)
    {
        var response =
            await _apiProcessor.ProcessGetRequest<InstrumentsResponse>(DxFeedEndpoints.MarketData.Instruments(request, ServerName), 5000, "file");
        return response;
    }

    /// <summary>
    /// The request's fields become the query. With no fields set, the endpoint falls back to the
    /// full list.
    /// </summary>
    public async Task<IResponse> FindInstruments(IRequest request)
    {
        var response =
            await _apiProcessor.ProcessGetRequest<InstrumentsResponse>(
                DxFeedEndpoints.MarketData.FindInstruments(request, ServerName), 5000, "file");
        return response;
    }

    public async Task<bool> Connect(IRequest request)
    {
        // Only a GetTokenRequest is accepted; any other request sets Message and returns false
        // without a call.
        if (request is GetTokenRequest requestToken)
        {
            var postData = new StringContent(JsonConvert.SerializeObject(requestToken), Encoding.UTF8, "application/json");

            // Reset to the API key before posting, since an earlier Connect may have left a token
            // in the header.
            _requestClient.SetAPIKey("Authorization", "Bearer " + _apiKey);
            var tokenResponse =
                await _apiProcessor.ProcessPostRequest<TokenResponse>(DxFeedEndpoints.Authorization.Token(request, ServerName), 5000,
                    postData);

            // Only the status text OK counts as success. The token then authorises later REST
            // calls and is used by the native connection if it is created afterwards.
            if (tokenResponse.Status == "OK")
            {
                Token = tokenResponse.Token;
                _requestClient.SetAPIKey("Authorization", "Bearer " + Token);
                return true;
            }

            // The server's reason is kept in Message for the caller; the header stays on the API
            // key.
            Message = tokenResponse.Reason;
            return false;
        }

        Message = "Invalid request type";
        return false;
    }

    /// <summary>
    /// A request that is not a LiveDataRequest is ignored. Failures are logged, not thrown, so the
    /// caller cannot tell a failed subscribe from a successful one.
    /// </summary>
    public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
    {
        if (request is LiveDataRequest liveRequest)
        {
            try
            {
                var address = DxFeedEndpoints.MarketData.Live(ServerName);
                var symbol = liveRequest.Symbol;
                var startDate = liveRequest.StartDate;
                // Built from Period and PeriodType; GetLiveDataRequest gives 1 and "t", a one-tick
                // candle.
                var period = com.dxfeed.api.candle.CandleSymbolAttributes.Period.NewPeriod(liveRequest.Period,
                    com.dxfeed.api.candle.CandleType.Parse(liveRequest.PeriodType));
                // Every attribute other than the period is left at its default.
                var candleSymbol = com.dxfeed.api.candle.CandleSymbol.ValueOf(symbol,
                    com.dxfeed.api.candle.CandleSymbolAttributes.Exchange.DEFAULT, new[]
                    {
                        period, com.dxfeed.api.candle.CandleSymbolAttributes.Price.DEFAULT,
                        com.dxfeed.api.candle.CandleSymbolAttributes.Session.DEFAULT,
                        com.dxfeed.api.candle.CandleSymbolAttributes.Alignment.DEFAULT,
                        com.dxfeed.api.candle.CandleSymbolAttributes.PriceLevel.DEFAULT
                    });

                // The connection uses whatever Token holds now, so Connect has to succeed before
                // the first live subscribe. Its disconnect handler only logs.
                if (_nativeConnection == null)
                {
                    _nativeConnection = new com.dxfeed.native.NativeConnection(address, Token, DisconnectHandler);
                }

                // One native subscription per base symbol; further subscribers for the same symbol
                // only add a callback to the existing listener. While several subscribe together, the
                // symbol is added once all are in (SubscribeTogether).
                if (!_subscriptions.ContainsKey(candleSymbol.BaseSymbol))
                {
                    var listener = new LiveEventListener(callback);

                    // StartDate is passed to the subscription as the time from which the feed
                    // replays candles.
                    var subscription = _nativeConnection.CreateSubscription(startDate, listener);
                    _subscriptions.TryAdd(candleSymbol.BaseSymbol, subscription);
                    _listeners.TryAdd(candleSymbol.BaseSymbol, listener);
                    // Inside a SubscribeTogether run the symbol is held back. Outside one it is
                    // added at once, and the replay can start before any other subscriber joins.
                    if (_held != null)
                        _held.Add((subscription, candleSymbol));
                    else
                        subscription.AddSymbol(candleSymbol);
                }
                else
                {
                    // The later subscriber only joins the existing listener. A callback added
                    // twice gets each batch twice, and RemoveCallback removes one copy.
                    if (_listeners.TryGetValue(candleSymbol.BaseSymbol, out var existingListener))
                    {
                        if (existingListener is LiveEventListener liveListener)
                        {
                            liveListener.AddCallback(callback);
                        }
                    }
                }
            }
            catch (com.dxfeed.api.DxException ex)
            {
                LogController.Print(
                    "Subscribe to live DxFeed native exception: " + ex.Message + " \r\n " + ex.InnerException?.Message,
                    true);
            }
            catch (Exception ex)
            {
                LogController.Print("Subscribe to live DxFeed exception: " + ex.Message, true);
            }
        }
    }

    /// <summary>
    /// Runs subscribe, in which several subscribers subscribe one after another (at a connect the
    /// open charts' series and then the local paper feeds; a chart's series), and adds their
    /// symbols to the native subscriptions after it (within an outer run, after that). The feed's
    /// replay of a symbol, which brings the trades made while disconnected or since a series'
    /// range ended, goes to the callbacks its listener holds when it is delivered: so it reaches
    /// every subscriber of the run, once, not only those in before it came.
    /// </summary>
    public void SubscribeTogether(Action subscribe)
    {
        // A nested call runs inside the outer run, and the outer run adds all symbols when it
        // ends.
        if (_held != null)
        {
            subscribe();
            return;
        }

        // A non-null _held is what tells SubscribeToLive that a run is active.
        _held = new List<(com.dxfeed.api.IDxSubscription, com.dxfeed.api.candle.CandleSymbol)>();
        // The finally block adds the held symbols even when subscribe throws partway, so the
        // subscriptions already made still get their symbols.
        try
        {
            subscribe();
        }
        finally
        {
            // Cleared before the loop so the run counts as over even if adding fails. Each
            // symbol's failure is logged, and the remaining symbols are still added.
            var held = _held;
            _held = null;
            foreach (var (subscription, symbol) in held)
            {
                try
                {
                    subscription.AddSymbol(symbol);
                }
                catch (com.dxfeed.api.DxException ex)
                {
                    LogController.Print("Subscribe to live DxFeed native exception: " + ex.Message, true);
                }
            }
        }
    }

    /// <summary>
    /// Non-live requests are ignored, and failures are logged rather than thrown.
    /// </summary>
    public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
    {
        if (request is LiveDataRequest liveRequest)
        {
            try
            {
                var address = DxFeedEndpoints.MarketData.Live(ServerName);
                var symbol = liveRequest.Symbol;
                var startDate = liveRequest.StartDate.ToUniversalTime();
                var period = com.dxfeed.api.candle.CandleSymbolAttributes.Period.NewPeriod(liveRequest.Period,
                    com.dxfeed.api.candle.CandleType.Parse(liveRequest.PeriodType));
                var candleSymbol = com.dxfeed.api.candle.CandleSymbol.ValueOf(symbol,
                    com.dxfeed.api.candle.CandleSymbolAttributes.Exchange.DEFAULT, new[]
                    {
                        period, com.dxfeed.api.candle.CandleSymbolAttributes.Price.DEFAULT,
                        com.dxfeed.api.candle.CandleSymbolAttributes.Session.DEFAULT,
                        com.dxfeed.api.candle.CandleSymbolAttributes.Alignment.DEFAULT,
                        com.dxfeed.api.candle.CandleSymbolAttributes.PriceLevel.DEFAULT
                    });

                // The lookup uses the request's Symbol as the key.
                if (_listeners.ContainsKey(symbol))
                {
                    _listeners.TryGetValue(symbol, out var existingListener);
                    if (existingListener is LiveEventListener liveListener)
                    {
                        // The callback is removed; the last of the listener's own callbacks tears
                        // down the listener and the native subscription. One it does not hold (of a
                        // listener a disconnect dropped) leaves it as it is.
                        if (liveListener.RemoveCallback(callback) && liveListener.SubscriberCount == 0)
                        {
                            // Removed from the dictionary first so a new subscribe for the symbol
                            // builds a fresh listener and subscription. Stop makes the old
                            // listener ignore any batch still in flight.
                            _listeners.TryRemove(symbol, out var oldListener);
                            liveListener.Stop();
                            if (_subscriptions.ContainsKey(symbol))
                            {
                                _subscriptions.TryRemove(symbol, out var sub);
                                // The symbols are cleared before the subscription is disposed.
                                sub.Clear();
                                sub.Dispose();
                            }
                        }
                    }
                }
            }
            catch (com.dxfeed.api.DxException ex)
            {
                LogController.Print("UnSubscribe from live DxFeed native exception: " + ex.Message, true);
            }
            catch (Exception ex)
            {
                LogController.Print("UnSubscribe from live DxFeed exception: " + ex.Message, true);
            }
        }
    }

    public Task<object> GetInstrument(IRequest request)
    {
        throw new NotImplementedException();
    }

    Task IDataProviderClient.SubmitOrder(IRequest request)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Only logs the disconnect. Subscriptions and listeners stay in place and no reconnect is
    /// attempted here.
    /// </summary>
    private static void DisconnectHandler(com.dxfeed.api.IDxConnection con)
    {
        LogController.Print("DxFeed live disconnected.", true);
    }

    public Task Disconnect()
    {
        // Every subscription is disposed before the connection is closed, and its listener
        // dropped with it; Token is kept so a later subscribe can reconnect.
        foreach (var subscription in _subscriptions)
        {
            subscription.Value.Clear();
            subscription.Value.Dispose();
        }

        _subscriptions.Clear();
        _listeners.Clear();
        if (_nativeConnection != null)
        {
            _nativeConnection.Disconnect();
            _nativeConnection.Dispose();
            _nativeConnection = null;
        }

        // All the teardown above runs synchronously.
        return Task.CompletedTask;
    }

    public Task<bool> SubscribeToOrderRouting(IRequest request)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The series' DataSeries text goes inside {=...} after the instrument symbol. The start is cut
    /// to midnight and the end keeps its time; for example, a start at 14:30 becomes that day's
    /// 000000.000. The -0000 suffix is literal text, so dates are formatted as given, not
    /// converted.
    /// </summary>
    public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate)
    {
        var exchangeCode = "{=" + dataSeriesParams.DataSeries + "}";
        var startDateStr = startDate.ToString("yyyyMMdd-000000.000-0000");
        var endDateStr = endDate.ToString("yyyyMMdd-HHmmss.fff-0000");
        if (dataSeriesParams.DataSeriesType == DataSeriesType.Tick)
        {
            // A tick series asks for the end date's whole day, up to 235959.999.
            endDateStr = endDate.ToString("yyyyMMdd-235959.999-0000");
        }

        // BarDuration and BarMonths are what GetHistoricalData later uses to set close times.
        return new HistoricalDataRequest
        {
            Records = "Candle",
            Symbols = dataSeriesParams.Instrument.Symbol + exchangeCode,
            StartDate = startDateStr,
            EndDate = endDateStr,
            BarDuration = Managers.HistoricalDataManager.BarLength(dataSeriesParams),
            BarMonths = Managers.HistoricalDataManager.BarMonths(dataSeriesParams)
        };
    }

    /// <summary>
    /// Asks for one-tick candles from midnight UTC of the day before the period end. Month, week
    /// and day series move the start back to cover the current bar. For example, a period end on a
    /// Wednesday at 15:00 UTC gives Monday 00:00 for a week series and five days earlier at
    /// midnight for a day series.
    /// </summary>
    public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams)
    {
        var periodEndUTC = dataSeriesParams.PeriodEnd.ToUniversalTime();
        var request = new LiveDataRequest
        {
            Symbol = dataSeriesParams.Instrument.Symbol,
            StartDate = periodEndUTC.AddDays(-1).Date,
            Period = 1,
            PeriodType = "t"
        };
        //Align start date with periods of data series
        if (dataSeriesParams.DataSeriesType == DataSeriesType.Month)
            request.StartDate = new DateTime(periodEndUTC.Year, periodEndUTC.Month, 1).Date;
        else if (dataSeriesParams.DataSeriesType == DataSeriesType.Week)
            request.StartDate = DxFeedClient.StartOfWeek(periodEndUTC, DayOfWeek.Monday).Date;
        else if (dataSeriesParams.DataSeriesType == DataSeriesType.Day)
            request.StartDate = periodEndUTC.AddDays(-5).Date;
        return request;
    }

    public static DateTime StartOfWeek(DateTime dt, DayOfWeek startOfWeek)
    {
        // The 7 + keeps the difference non-negative, since C# % keeps the sign. For example,
        // Wednesday with Monday as the week start gives (7 + 2) % 7 = 2, two days back. Sunday
        // gives (7 - 1) % 7 = 6, which is the previous Monday.
        var diff = (7 + (dt.DayOfWeek - startOfWeek)) % 7;
        return dt.AddDays(-1 * diff).Date;
    }

    public Task InitAccount()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Receives one base symbol's candle batches from the native subscription and passes each batch
    /// to every callback it holds. After Stop, it drops every later batch.
    /// </summary>
    internal class LiveEventListener : com.dxfeed.api.IDxCandleListener
    {
        private readonly List<Action<string, IEnumerable<ICandle>>> _callbacks;
        private readonly object _lock = new();
        private bool _isActive;

        public LiveEventListener(Action<string, IEnumerable<ICandle>> callback)
        {
            _callbacks = new List<Action<string, IEnumerable<ICandle>>>();
            _callbacks.Add(callback);
            _isActive = true;
        }

        public int SubscriberCount => _callbacks.Count;

        #region Implementation of com.dxfeed.api.IDxEventListener

        public void eventsReceived<TB, TE>(TB tickEvents)
            where TB : com.dxfeed.api.events.IDxEventBuf<TE>
            where TE : com.dxfeed.api.events.IDxCandle
        {
            if (_isActive)
            {
                // Copied into a list of chart candles so every callback sees the same candles
                // independent of the native buffer.
                var ticksCopy = new List<ICandle>();
                foreach (var tick in tickEvents)
                {
                    // Open and close time (t and ct) both get the candle's Time, and Count is
                    // narrowed to int.
                    ticksCopy.Add(new GalteVan.Chart.Classes.Candle { t = tick.Time, ct = tick.Time, O = tick.Open, H = tick.High, L = tick.Low, C = tick.Close, V = tick.Volume, BidVolume = tick.BidVolume, AskVolume = tick.AskVolume, TradeCount = (int)tick.Count });
                }
                
                 // The symbol comes from the first dxFeed candle; the code assumes a batch is never
                 // empty.
                 var symbol = tickEvents.First().EventSymbol.BaseSymbol;
                 // Iterates a copy taken under the lock, so an AddCallback or RemoveCallback during
                 // delivery does not break it; a callback added meanwhile gets the next batch.
                 Action<string, IEnumerable<ICandle>>[] callbacks;
                 lock (_lock)
                 {
                     callbacks = _callbacks.ToArray();
                 }

                 foreach (var callback in callbacks)
                 {
                     // Callbacks run one after another on the thread that delivers the batch, so
                     // an exception in one skips the rest for that batch.
                     callback.Invoke(symbol, ticksCopy);
                 }
            }
        }

        #endregion

        public void AddCallback(Action<string, IEnumerable<ICandle>> callback)
        {
            lock (_lock)
            {
                _callbacks.Add(callback);
            }
        }

        /// <summary>
        /// Removes one matching delegate, compared by target and method. It returns false when the
        /// listener does not hold it, and the caller tears down nothing in that case.
        /// </summary>
        public bool RemoveCallback(Action<string, IEnumerable<ICandle>> callback)
        {
            lock (_lock)
            {
                return _callbacks.Remove(callback);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _isActive = false;
            }
        }
    }
}
