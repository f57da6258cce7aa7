// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System;
using com.dxfeed.api.candle;

namespace com.dxfeed.api
{
    /// <summary>
    /// The symbols one listener receives events for. Clear removes them all; Dispose ends the
    /// subscription. Either way, events not yet delivered are dropped.
    /// </summary>
    public interface IDxSubscription : IDisposable
    {
        void AddSymbol(CandleSymbol symbol);

        void Clear();
    }
}
