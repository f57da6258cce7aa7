namespace GalteVan.Core.DataProviders.Binance;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models;
using GalteVan.Core.DataProviders.Binance.Models.Request.Custom;
using GalteVan.Core.DataProviders.Binance.Models.Response;
using GalteVan.Core.DataProviders.Binance.Models.WebSocket;
using GalteVan.Core.DataProviders.Binance.Websockets;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Caching;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.ServerApi;
using GalteVan.Core.DataProviders.Utility;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using GalteVan.Model.Model;
using HistoricalCandle = GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes.Candle;

/// <summary>
/// Market-data client of Binance (the live exchange, the testnet or Binance.US): server time,
/// exchange information and klines over HTTP through the API processor, live klines from one
/// kline stream per symbol, market and interval, fanned out to every callback subscribed to it.
/// Orders and accounts are not supported. Requests and streams go to the client's own
/// ServerName (its connection's Server option), Binance's own hosts when it is empty.
/// </summary>
public class BinanceClient : IDataProviderClient
{
    private readonly IAPIProcessor _apiProcessor;
    private readonly RequestClient _requestClient;
    private readonly IBinanceWebSocketClient _webSocketClient;
    private readonly bool _useBinanceUS;
    private readonly Dictionary<string, LiveKlineStream> _liveStreams = new();
    private readonly object _liveLock = new();
    private TimeSpan _timestampOffset;

    public BinanceClient(ClientConfiguration configuration, IAPIProcessor apiProcessor = null, bool isTestMode = false, bool useBinanceUS = false)
    {
        Guard.AgainstNull(configuration);

        _requestClient = new RequestClient();
        _requestClient.SetTimestampOffset(configuration.TimestampOffset);
        _requestClient.SetRateLimiting(configuration.EnableRateLimiting);
        // Market data needs no key; a configured one is sent as Binance expects it.
        if (!string.IsNullOrEmpty(configuration.ApiKey))
            _requestClient.SetAPIKey("X-MBX-APIKEY", configuration.ApiKey);

        ServerName = configuration.ServerName;
        IsTestMode = isTestMode;
        _useBinanceUS = useBinanceUS;
        _webSocketClient = new BinanceWebSocketClient(() => ServerName);

        if (apiProcessor == null)
        {
            _apiProcessor = new ServerAPIProcessor(configuration.ApiKey, configuration.SecretKey, new APICacheManager());
            _apiProcessor.SetCacheTime(configuration.CacheTime);
        }
        else
        {
            _apiProcessor = apiProcessor;
        }

        _apiProcessor.RequestClient = _requestClient;
    }

    /// <summary>
    /// How far the server clock is from the local one (server minus local), set by Connect;
    /// signed requests add it to their timestamps.
    /// </summary>
    public TimeSpan TimestampOffset
    {
        get => _timestampOffset;
        set
        {
            _timestampOffset = value;
            _requestClient.SetTimestampOffset(_timestampOffset);
        }
    }

    public bool IsTestMode { get; set; }
    public string Message { get; set; }
    public string ServerName { get; set; }

    public EventHandler<IResponse> OrderStatusChanged { get; set; }
    public EventHandler<IResponse> PositionChanged { get; set; }
    public EventHandler<IResponse> AccountChanged { get; set; }

    /// <summary>
    /// Reads the server time of the chosen Binance's spot host; a failed request throws.
    /// </summary>
    public async Task<bool> Connect(IRequest request = null)
    {
        var serverTime = await _apiProcessor.ProcessGetRequest<ServerTimeResponse>(
            BinanceEndpoints.MarketData.ServerTime(MarketType.Spot, IsTestMode, _useBinanceUS, ServerName));
        TimestampOffset = DateTimeOffset.FromUnixTimeMilliseconds(serverTime.ServerTime) - DateTimeOffset.UtcNow;
        return true;
    }

    /// <summary>
    /// Every symbol of the spot exchange information, then of the futures one (Binance.US has no
    /// futures, so there only spot), each with its market type and its PRICE_FILTER tick size.
    /// </summary>
    public async Task<IResponse> GetInstruments(IRequest request = null)
    {
        var instruments = await GetInstruments(MarketType.Spot);
        if (!_useBinanceUS)
            instruments.AddRange(await GetInstruments(MarketType.Futures));

        return new InstrumentsResponse { Instruments = instruments };
    }

    private async Task<List<BinanceInstrument>> GetInstruments(MarketType marketType)
    {
        var response = await _apiProcessor.ProcessGetRequest<InstrumentsResponse>(
            BinanceEndpoints.MarketData.ExchangeInfo(marketType, IsTestMode, _useBinanceUS, ServerName));
        var instruments = response.Instruments ?? new List<BinanceInstrument>();
        foreach (var instrument in instruments)
        {
            instrument.Type = marketType;
            instrument.TickSize = instrument.Filters?.FirstOrDefault(x => x.FilterType == "PRICE_FILTER")?.TickSize ?? 0d;
        }

        return instruments;
    }

    /// <summary>
    /// The klines of the request's range, fetched KlinesLimit at a time: a full page is followed
    /// by one starting just after its last kline's close, until a page comes back short. A kline
    /// is closed once its close time has passed (the one under way is not).
    /// </summary>
    public async Task<IResponse> GetHistoricalData(IRequest request)
    {
        if (request is not HistoricalDataRequest historicalRequest)
        {
            Message = "Invalid request type";
            return null;
        }

        var candles = new List<IHistoricalCandle>();
        var startDate = historicalRequest.StartDate;
        while (startDate <= historicalRequest.EndDate)
        {
            var klines = await _apiProcessor.ProcessGetRequest<List<KlineCandleStickResponse>>(
                BinanceEndpoints.MarketData.Klines(historicalRequest, startDate, IsTestMode, _useBinanceUS, ServerName));
            candles.AddRange(klines.Select(x => new HistoricalCandle
            {
                Symbol = historicalRequest.Symbol,
                EventTime = x.OpenTime,
                Time = x.OpenTime,
                // Binance closes a kline 1 ms before the next opens; the program's bars close as it opens.
                CloseTime = x.CloseTime.AddMilliseconds(1),
                Count = x.NumberOfTrades,
                Open = (double)x.Open,
                High = (double)x.High,
                Low = (double)x.Low,
                Close = (double)x.Close,
                Volume = (double)x.Volume,
                IsClosed = x.CloseTime < DateTime.UtcNow
            }));

            if (klines.Count < BinanceEndpoints.KlinesLimit)
                break;

            startDate = klines[^1].CloseTime.AddMilliseconds(1);
        }

        if (historicalRequest.BarLength is TimeSpan barLength)
            candles = HistoricalDataManager.Aggregate(candles, barLength).ToList();
        else if (historicalRequest.BarMonths is int barMonths)
            candles = HistoricalDataManager.Aggregate(candles, TimeSpan.Zero, barMonths).ToList();

        return new HistoricalDataResponse { Candles = candles };
    }

    /// <summary>
    /// A length Binance has no interval for (7 minutes, 2 weeks, 2 months), or whose klines it
    /// counts in other slots (3 days), is asked as the one-unit klines of its type and made into
    /// bars of its length (BarLength, BarMonths), so it is never served, nor stored, as those
    /// klines.
    /// </summary>
    public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate)
    {
        var interval = GetKlineInterval(dataSeriesParams);
        return new HistoricalDataRequest
        {
            interval = interval,
            BarLength = dataSeriesParams.DataSeriesValue > 1 && interval is KlineInterval.OneSecond or KlineInterval.OneMinute or KlineInterval.OneHour or KlineInterval.OneDay or KlineInterval.OneWeek
                ? HistoricalDataManager.BarLength(dataSeriesParams)
                : null,
            BarMonths = dataSeriesParams.DataSeriesValue > 1 && interval == KlineInterval.OneMonth ? dataSeriesParams.DataSeriesValue : null,
            Symbol = dataSeriesParams.Instrument.Symbol,
            StartDate = startDate,
            EndDate = endDate,
            MarketType = GetMarketType(dataSeriesParams.Instrument)
        };
    }

    public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams)
    {
        return new LiveDataRequest
        {
            Symbol = dataSeriesParams.Instrument.Symbol,
            MarketType = GetMarketType(dataSeriesParams.Instrument),
            KlineInterval = GetKlineInterval(dataSeriesParams)
        };
    }

    /// <summary>
    /// The first callback of a symbol, market and interval opens its kline stream; later ones join
    /// it. Each kline event reaches the callbacks as one candle snapshot (IsAggVolume) of the
    /// kline so far.
    /// </summary>
    public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
    {
        if (request is not LiveDataRequest liveRequest)
            return;

        lock (_liveLock)
        {
            var key = LiveKey(liveRequest);
            if (_liveStreams.TryGetValue(key, out var stream))
            {
                stream.AddCallback(callback);
                return;
            }

            stream = new LiveKlineStream(callback);
            stream.SocketId = _webSocketClient.ConnectToKlineWebSocket(liveRequest.MarketType, liveRequest.Symbol, IsTestMode,
                liveRequest.KlineInterval, stream.OnKline, _useBinanceUS);
            _liveStreams[key] = stream;
        }
    }

    /// <summary>
    /// Removes the callback; the last one of a stream closes it.
    /// </summary>
    public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
    {
        if (request is not LiveDataRequest liveRequest)
            return;

        lock (_liveLock)
        {
            var key = LiveKey(liveRequest);
            if (_liveStreams.TryGetValue(key, out var stream) && stream.RemoveCallback(callback) == 0)
            {
                _liveStreams.Remove(key);
                _webSocketClient.CloseWebSocketInstance(stream.SocketId);
            }
        }
    }

    /// <summary>
    /// Closes every live stream.
    /// </summary>
    public Task Disconnect()
    {
        lock (_liveLock)
        {
            foreach (var stream in _liveStreams.Values)
            {
                _webSocketClient.CloseWebSocketInstance(stream.SocketId);
            }

            _liveStreams.Clear();
        }

        return Task.CompletedTask;
    }

    public Task<IResponse> TestConnection(IRequest request)
    {
        return null;
    }

    public Task<IResponse> FindInstruments(IRequest request)
    {
        throw new NotImplementedException();
    }

    public Task<object> GetInstrument(IRequest request)
    {
        throw new NotImplementedException();
    }

    public Task<bool> SubscribeToOrderRouting(IRequest request)
    {
        throw new NotImplementedException();
    }

    public Task SubmitOrder(IRequest request)
    {
        throw new NotImplementedException();
    }

    public Task CancelOrder(IRequest request)
    {
        throw new NotImplementedException();
    }

    public Task ChangeOrder(IRequest request)
    {
        throw new NotImplementedException();
    }

    public Task InitAccount()
    {
        return Task.CompletedTask;
    }

    private static string LiveKey(LiveDataRequest request)
    {
        return request.MarketType + ":" + request.Symbol.ToUpperInvariant() + ":" + request.KlineInterval;
    }

    /// <summary>
    /// The instrument's market is its Exchanges text ("Spot", "Futures"), as the instrument
    /// manager stores it; anything else is spot.
    /// </summary>
    private static MarketType GetMarketType(Instrument instrument)
    {
        return Enum.TryParse(instrument.Exchanges, true, out MarketType marketType) ? marketType : MarketType.Spot;
    }

    /// <summary>
    /// The Binance interval of the series where there is one (5 minutes, 4 hours); other lengths
    /// take the one-unit interval of their type (7 minutes gives 1 minute, which a historical
    /// request makes into bars of the length). Days take 1 day: Binance counts its 3-day klines
    /// from 1970-01-01, the program's slots from 0001-01-01. Tick series
    /// take one second, the finest kline.
    /// </summary>
    private static KlineInterval GetKlineInterval(DataSeriesParams dataSeriesParams)
    {
        var value = dataSeriesParams.DataSeriesValue;
        switch (dataSeriesParams.DataSeriesType)
        {
            case DataSeriesType.Minute:
                return value switch
                {
                    3 => KlineInterval.ThreeMinutes,
                    5 => KlineInterval.FiveMinutes,
                    15 => KlineInterval.FifteenMinutes,
                    30 => KlineInterval.ThirtyMinutes,
                    _ => KlineInterval.OneMinute
                };
            case DataSeriesType.Hour:
                return value switch
                {
                    2 => KlineInterval.TwoHours,
                    4 => KlineInterval.FourHours,
                    6 => KlineInterval.SixHours,
                    8 => KlineInterval.EightHours,
                    12 => KlineInterval.TwelveHours,
                    _ => KlineInterval.OneHour
                };
            case DataSeriesType.Day:
                return KlineInterval.OneDay;
            case DataSeriesType.Week:
                return KlineInterval.OneWeek;
            case DataSeriesType.Month:
                return KlineInterval.OneMonth;
            default:
                return KlineInterval.OneSecond;
        }
    }

    /// <summary>
    /// One kline stream and the callbacks it feeds.
    /// </summary>
    private sealed class LiveKlineStream
    {
        private readonly List<Action<string, IEnumerable<ICandle>>> _callbacks = new();

        public LiveKlineStream(Action<string, IEnumerable<ICandle>> callback)
        {
            _callbacks.Add(callback);
        }

        public Guid SocketId { get; set; }

        public void AddCallback(Action<string, IEnumerable<ICandle>> callback)
        {
            lock (_callbacks) _callbacks.Add(callback);
        }

        /// <summary>
        /// The number of callbacks left.
        /// </summary>
        public int RemoveCallback(Action<string, IEnumerable<ICandle>> callback)
        {
            lock (_callbacks)
            {
                _callbacks.Remove(callback);
                return _callbacks.Count;
            }
        }

        public void OnKline(BinanceKlineData data)
        {
            var kline = data.Kline;
            var candles = new ICandle[]
            {
                new GalteVan.Chart.Classes.Candle
                {
                    t = kline.StartTime, ct = kline.EndTime, O = (double)kline.Open, H = (double)kline.High, L = (double)kline.Low,
                    C = (double)kline.Close, V = (double)kline.Volume, TradeCount = kline.NumberOfTrades, IsAggVolume = true,
                    IsClosed = kline.IsBarFinal
                }
            };

            Action<string, IEnumerable<ICandle>>[] callbacks;
            lock (_callbacks) callbacks = _callbacks.ToArray();
            foreach (var callback in callbacks)
            {
                callback(data.Symbol, candles);
            }
        }
    }
}
