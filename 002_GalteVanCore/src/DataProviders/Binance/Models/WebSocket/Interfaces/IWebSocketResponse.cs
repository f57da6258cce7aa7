/*
 * Declares the event type name and event time shared by Binance WebSocket events.
 */
using System;

namespace GalteVan.Core.DataProviders.Binance.Models.WebSocket.Interfaces
{
    public interface IWebSocketResponse
    {
        string EventType { get; set; }

        DateTime EventTime { get; set; }
    }
}
