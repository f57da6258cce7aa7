// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System;

namespace com.dxfeed.api
{
    /// <summary>
    /// A live connection to a feed; subscriptions are made on it.
    /// </summary>
    public interface IDxConnection : IDisposable
    {
        /// <summary>
        /// A candle subscription whose symbols deliver candles from time on (null: live only) to
        /// the listener.
        /// </summary>
        IDxSubscription CreateSubscription(DateTime? time, IDxCandleListener listener);

        void Disconnect();
    }
}
