/*
 * The contract for a provider connection. A caller connects, then requests instruments and
 * historical data, and subscribes to live candles by passing an IRequest built by the same client.
 * Order submission, cancellation and changes report back through the three EventHandler properties
 * rather than through their returned tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Interfaces;

/// <summary>
/// The client side of one provider connection: connect, instruments, historical and live data,
/// and order routing with its status callbacks.
/// </summary>
public interface IDataProviderClient
{
    string ServerName { get; set; }

    TimeSpan TimestampOffset { get; set; }

    string Message { get; set; }

    bool IsTestMode { get; set; }

    EventHandler<IResponse> OrderStatusChanged { get; set; }

    EventHandler<IResponse> PositionChanged { get; set; }

    EventHandler<IResponse> AccountChanged { get; set; }

    Task<IResponse> TestConnection(IRequest request);

    Task<bool> Connect(IRequest request = null);

    Task<bool> SubscribeToOrderRouting(IRequest request);

    Task<IResponse> GetInstruments(IRequest request = null);

    Task<object> GetInstrument(IRequest request);

    Task<IResponse> FindInstruments(IRequest request);

    Task<IResponse> GetHistoricalData(IRequest request);

    /// <summary>
    /// The live callback receives a string and a batch of candles. Unsubscribing passes the same
    /// request and callback that were used to subscribe.
    /// </summary>
    void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback);

    void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback);

    Task InitAccount();

    Task SubmitOrder(IRequest request);

    Task CancelOrder(IRequest request);

    Task ChangeOrder(IRequest request);

    /// <summary>
    /// These build the provider-specific request objects that GetHistoricalData and SubscribeToLive
    /// then take.
    /// </summary>
    IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate);

    IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams);

    Task Disconnect();
}
