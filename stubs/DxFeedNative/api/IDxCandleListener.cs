// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using com.dxfeed.api.events;

namespace com.dxfeed.api
{
    /// <summary>
    /// Receives candles of a candle subscription, a non-empty batch at a time, on the feed's
    /// delivery thread.
    /// </summary>
    public interface IDxCandleListener : IDxEventListener
    {
        void eventsReceived<TB, TE>(TB events)
            where TB : IDxEventBuf<TE>
            where TE : IDxCandle;
    }
}
