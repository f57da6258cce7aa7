/*
 * Holds the details of a closed websocket subscription in init-only properties, so each value is
 * fixed once the creating object initializer finishes.
 */
using System;
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin.Websockets
{
    public sealed class KucoinWebSocketClosedEventArgs
    {
        /// <summary>
        /// No default is set here, so Id stays Guid.Empty unless the creator assigns it.
        /// </summary>
        public Guid Id { get; init; }
        public KucoinMarketType MarketType { get; init; }
        public string Symbol { get; init; }
        public string Topic { get; init; }
        public KucoinWebSocketChannel Channel { get; init; }
        public int Depth { get; init; }
        public string IntervalType { get; init; }
        public bool IsPrivateChannel { get; init; }
    }
}
