/*
 * Connection entry for backtests. It wraps a BacktestClient, is marked read-only and does nothing
 * on connect or disconnect.
 */
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Backtest
{
    public sealed class BacktestConnection : ConnectionBase
    {
        public BacktestConnection()
        {
            Client = new BacktestClient();
            DataProvider = "Historical Data";
            Name = "Backtest";
        }

        public override bool IsReadonly => true;

        public override IDataProviderClient Client { get; set; }

        public override void Connect()
        {
           
        }

        public override void Disconnect()
        {
            
        }

        /// <summary>
        /// No instrument manager exists for this connection, so callers receive null.
        /// </summary>
        public override IInstrumentManager CreateInstrumentManager()
        {
            return null;
        }
    }
}
