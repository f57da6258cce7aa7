/*
 * Declares the Binance WebSocket client: each Connect method opens one stream and returns a Guid,
 * and CloseWebSocketInstance takes such a Guid with an optional fromError flag. Kline and trade
 * streams choose market type, test mode and a Binance US switch, while the user-data stream is
 * awaited and takes separate spot and futures handler sets.
 */
using System;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models.WebSocket;
using GalteVan.Core.DataProviders.Binance.Models.WebSocket.Interfaces;

namespace GalteVan.Core.DataProviders.Binance.Websockets
{
    /// <summary>
    /// The in modifier makes handlers contravariant, so a handler written for a base response type
    /// can be passed where a more derived data type is expected.
    /// </summary>
    public delegate void BinanceWebSocketMessageHandler<in T>(T data)
        where T : IWebSocketResponse;


    public interface IBinanceWebSocketClient
    {
        Guid ConnectToKlineWebSocket(MarketType mt, string symbol, bool isTestMode, KlineInterval interval,
            BinanceWebSocketMessageHandler<BinanceKlineData> messageEventHandler, bool useBinanceUS = false);

        Guid ConnectToDepthWebSocket(string symbol,
            BinanceWebSocketMessageHandler<BinanceDepthData> messageEventHandler);

        Guid ConnectToTradesWebSocket(MarketType mt, string symbol, bool isTestMode,
            BinanceWebSocketMessageHandler<BinanceAggregateTradeData> messageEventHandler, bool useBinanceUS = false);

        Task<Guid> ConnectToUserDataWebSocket(MarketType mt, UserDataWebSocketMessages userDataMessageHandlers,
            UserDataFuturesWebSocketMessages userDataFuturesMessageHandlers, bool isTestMode);

        void CloseWebSocketInstance(Guid id, bool fromError = false);
    }
}
