/*
 * Fills the data provider client contract for backtests, with no remote side behind it. Every call
 * completes at once. Connecting reports success and order routing reports failure. Data,
 * instrument and request-building calls yield null, and live subscribe and order calls do nothing.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Backtest
{
    internal sealed class BacktestClient : IDataProviderClient
    {
        #region IDataProviderClient Members

        public string ServerName { get; set; } = "Backtest";

        public TimeSpan TimestampOffset { get; set; }

        public string Message { get; set; }

        public bool IsTestMode { get; set; }

        public EventHandler<IResponse> OrderStatusChanged { get; set; }
        public EventHandler<IResponse> PositionChanged { get; set; }
        public EventHandler<IResponse> AccountChanged { get; set; }

        public Task<IResponse> TestConnection(IRequest request)
        {
            // Completes with a null response, so callers receive no test result object.
            return (Task.FromResult<IResponse>(null!));
        }

        public Task<bool> Connect(IRequest request)
        {
            // Reports success at once so the connection flow can continue without a server.
            return (Task.FromResult(true));
        }

        public Task<bool> SubscribeToOrderRouting(IRequest request)
        {
            // Returns false because there is no order routing to subscribe to here.
            return (Task.FromResult(false));
        }

        public Task<IResponse> GetInstruments(IRequest request)
        {
            return (Task.FromResult<IResponse>(null!));
        }

        public Task<object> GetInstrument(IRequest request)
        {
            return (Task.FromResult<object>(null!));
        }

        public Task<IResponse> FindInstruments(IRequest request)
        {
            return (Task.FromResult<IResponse>(null!));
        }

        public Task<IResponse> GetHistoricalData(IRequest request)
        {
            // No history is fetched, and the completed result is null.
            return (Task.FromResult<IResponse>(null!));
        }

        /// <summary>
        /// Does nothing, so the callback passed in is never invoked.
        /// </summary>
        public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            
        }

        public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            
        }

        public Task InitAccount()
        {
            return (Task.CompletedTask);
        }

        /// <summary>
        /// Order submit, cancel and change calls complete without any effect.
        /// </summary>
        public Task SubmitOrder(IRequest request)
        {
            return (Task.CompletedTask);
        }

        public Task CancelOrder(IRequest request)
        {
            return (Task.CompletedTask);
        }

        public Task ChangeOrder(IRequest request)
        {
            return (Task.CompletedTask);
        }

        /// <summary>
        /// No request object is built, and both request factories return null.
        /// </summary>
        public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate)
        {
            return null;
        }

        public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams)
        {
            return null;
        }

        public Task Disconnect()
        {
            return (Task.CompletedTask);
        }

        #endregion IDataProviderClient Members
    }
}
