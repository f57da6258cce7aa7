// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using com.dxfeed.api;
using com.dxfeed.api.candle;
using com.dxfeed.api.events;

namespace com.dxfeed.native
{
    /// <summary>
    /// A candle subscription on a NativeConnection. A batch is delivered only if, when the delivery
    /// thread reaches it, the subscription is not disposed, has not been cleared since the batch was
    /// published, and still holds the symbol.
    /// </summary>
    internal sealed class NativeSubscription : IDxSubscription
    {
        private readonly NativeConnection _connection;
        private readonly IDxCandleListener _listener;
        private readonly HashSet<CandleSymbol> _symbols = new();
        private readonly object _lock = new();
        private bool _disposed;
        private int _epoch;

        public NativeSubscription(NativeConnection connection, DateTime? time, IDxCandleListener listener)
        {
            _connection = connection;
            Time = time;
            _listener = listener;
        }

        public DateTime? Time { get; }

        public void AddSymbol(CandleSymbol symbol)
        {
            ArgumentNullException.ThrowIfNull(symbol);
            var feed = _connection.Feed;
            if (feed == null || IsDisposed)
            {
                throw new DxException("The subscription is closed.");
            }

            feed.Subscribe(this, symbol);
        }

        public void Clear()
        {
            lock (_lock)
            {
                _symbols.Clear();
                _epoch++;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _symbols.Clear();
                _epoch++;
            }

            _connection.Remove(this);
        }

        private bool IsDisposed
        {
            get
            {
                lock (_lock)
                {
                    return _disposed;
                }
            }
        }

        /// <summary>
        /// Adds the symbol; false when it was there already or the subscription is disposed.
        /// </summary>
        internal bool TryAdd(CandleSymbol symbol, out int epoch)
        {
            lock (_lock)
            {
                epoch = _epoch;
                return !_disposed && _symbols.Add(symbol);
            }
        }

        internal CandleSymbol[] Symbols(out int epoch)
        {
            lock (_lock)
            {
                epoch = _epoch;
                return _symbols.ToArray();
            }
        }

        /// <summary>
        /// Queues one batch for the symbol on the connection's delivery thread.
        /// </summary>
        internal void Post(int epoch, CandleSymbol symbol, IReadOnlyList<SimulatedCandle> candles)
        {
            if (candles.Count == 0)
            {
                return;
            }

            var batch = candles.Select(x => x.For(symbol)).ToList();
            _connection.Enqueue(() =>
            {
                lock (_lock)
                {
                    if (_disposed || epoch != _epoch || !_symbols.Contains(symbol))
                    {
                        return;
                    }
                }

                _listener.eventsReceived<IDxEventBuf<IDxCandle>, IDxCandle>(new CandleBuf(batch));
            });
        }

        private sealed class CandleBuf : IDxEventBuf<IDxCandle>
        {
            private readonly IReadOnlyList<IDxCandle> _candles;

            public CandleBuf(IReadOnlyList<IDxCandle> candles)
            {
                _candles = candles;
            }

            public IEnumerator<IDxCandle> GetEnumerator()
            {
                return _candles.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
