// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using com.dxfeed.api;

namespace com.dxfeed.native
{
    /// <summary>
    /// A connection to the feed at address ("host:port"). In this stand-in the feed is simulated in
    /// process (see SimulatedDxFeed); no socket is opened. Each connection delivers its events on a
    /// background thread of its own, in the order the feed published them.
    /// </summary>
    public class NativeConnection : IDxConnection
    {
        private readonly BlockingCollection<Action> _deliveries = new();
        private readonly Action<IDxConnection> _disconnectListener;
        private readonly List<NativeSubscription> _subscriptions = new();
        private readonly object _lock = new();
        private SimulatedDxFeed.Feed _feed;

        /// <summary>
        /// Connects to the feed at address with the given token (null when the feed needs none).
        /// Throws DxException when no feed answers at address or the feed refuses the token.
        /// disconnectListener is called, on a pool thread, when the feed drops the connection; not
        /// on Disconnect or Dispose.
        /// </summary>
        public NativeConnection(string address, string token, Action<IDxConnection> disconnectListener)
        {
            _disconnectListener = disconnectListener;
            _feed = SimulatedDxFeed.Attach(address, token, this);

            var worker = new Thread(Deliver)
            {
                IsBackground = true,
                Name = "dxFeed stand-in delivery " + address
            };
            worker.Start();
        }

        internal SimulatedDxFeed.Feed Feed
        {
            get
            {
                lock (_lock)
                {
                    return _feed;
                }
            }
        }

        /// <summary>
        /// A candle subscription. With a time, every symbol added first receives the candles the
        /// feed holds for it from that time on, then the live ones; with null, only live ones.
        /// </summary>
        public IDxSubscription CreateSubscription(DateTime? time, IDxCandleListener listener)
        {
            ArgumentNullException.ThrowIfNull(listener);
            lock (_lock)
            {
                if (_feed == null)
                {
                    throw new DxException("The connection is closed.");
                }

                var subscription = new NativeSubscription(this, time, listener);
                _subscriptions.Add(subscription);
                return subscription;
            }
        }

        /// <summary>
        /// Closes the connection; its subscriptions receive nothing more. Only a drop by the feed
        /// reports to the disconnect listener, so this does not.
        /// </summary>
        public void Disconnect()
        {
            Close();
        }

        public void Dispose()
        {
            Close();
            _deliveries.CompleteAdding();
        }

        internal IReadOnlyList<NativeSubscription> Subscriptions()
        {
            lock (_lock)
            {
                return _subscriptions.ToArray();
            }
        }

        internal void Remove(NativeSubscription subscription)
        {
            lock (_lock)
            {
                _subscriptions.Remove(subscription);
            }
        }

        internal void Enqueue(Action delivery)
        {
            try
            {
                _deliveries.Add(delivery);
            }
            catch (InvalidOperationException)
            {
                // Disposed: nothing is delivered any more.
            }
        }

        /// <summary>
        /// The simulated feed went away.
        /// </summary>
        internal void DropByFeed()
        {
            if (Close())
            {
                Task.Run(() => _disconnectListener?.Invoke(this));
            }
        }

        private bool Close()
        {
            SimulatedDxFeed.Feed feed;
            NativeSubscription[] subscriptions;
            lock (_lock)
            {
                if (_feed == null)
                {
                    return false;
                }

                feed = _feed;
                _feed = null;
                subscriptions = _subscriptions.ToArray();
                _subscriptions.Clear();
            }

            foreach (var subscription in subscriptions)
            {
                subscription.Dispose();
            }

            feed.Detach(this);
            _deliveries.CompleteAdding();
            return true;
        }

        private void Deliver()
        {
            foreach (var delivery in _deliveries.GetConsumingEnumerable())
            {
                try
                {
                    delivery();
                }
                catch (Exception ex)
                {
                    // A listener's exception must not stop the delivery thread.
                    System.Diagnostics.Trace.WriteLine("dxFeed stand-in: listener threw: " + ex.Message);
                }
            }
        }
    }
}
