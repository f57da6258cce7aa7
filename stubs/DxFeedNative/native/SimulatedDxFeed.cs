// Stand-in only (no such type in dxFeed's API): the in-process registry of simulated live feeds that
// NativeConnection connects to. Tests register a feed on an address and publish candles to it.
using System;
using System.Collections.Generic;
using System.Linq;
using com.dxfeed.api;
using com.dxfeed.api.candle;

namespace com.dxfeed.native
{
    /// <summary>
    /// Stand-in only. The simulated feeds of this process, by address ("host:port", compared
    /// ignoring case). A NativeConnection to an address with no feed throws DxException.
    /// </summary>
    public static class SimulatedDxFeed
    {
        private static readonly Dictionary<string, Feed> Feeds = new();
        private static readonly object Lock = new();

        /// <summary>
        /// Starts a feed on address. With a token, only connections made with that token are
        /// accepted; with null, any. Throws InvalidOperationException when a feed is there already.
        /// </summary>
        public static void Register(string address, string token = null)
        {
            lock (Lock)
            {
                var key = Key(address);
                if (Feeds.ContainsKey(key))
                {
                    throw new InvalidOperationException($"A simulated dxFeed already runs on {key}.");
                }

                Feeds.Add(key, new Feed(token));
            }
        }

        /// <summary>
        /// Stops the feed on address: later connections throw DxException, and every connection to
        /// it is closed (its subscriptions receive nothing more) and its disconnect listener called.
        /// Does nothing when no feed is there.
        /// </summary>
        public static void Unregister(string address)
        {
            Feed feed;
            lock (Lock)
            {
                var key = Key(address);
                if (!Feeds.TryGetValue(key, out feed))
                {
                    return;
                }

                Feeds.Remove(key);
            }

            foreach (var connection in feed.Connections())
            {
                connection.DropByFeed();
            }
        }

        /// <summary>
        /// Publishes candles on the feed at address and keeps them (a subscription made with a time
        /// receives the kept ones from that time on when it adds the symbol). symbol is either a
        /// base symbol ("AAPL": every candle symbol of AAPL receives them) or a full candle symbol
        /// ("AAPL{=t}": only that one). Every matching subscription receives them as one batch, on
        /// its connection's delivery thread. Returns the number of batches queued. Throws
        /// InvalidOperationException when no feed runs on address.
        /// </summary>
        public static int Publish(string address, string symbol, params SimulatedCandle[] candles)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
            Feed feed;
            lock (Lock)
            {
                if (!Feeds.TryGetValue(Key(address), out feed))
                {
                    throw new InvalidOperationException($"No simulated dxFeed runs on {address}.");
                }
            }

            return feed.Publish(symbol.Trim(), candles ?? []);
        }

        internal static Feed Attach(string address, string token, NativeConnection connection)
        {
            Feed feed;
            lock (Lock)
            {
                Feeds.TryGetValue(Key(address), out feed);
            }

            if (feed == null)
            {
                throw new DxException($"Failed to connect to {address}: no feed answers there.");
            }

            feed.Attach(token, connection);
            return feed;
        }

        private static string Key(string address)
        {
            return (address ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// One simulated feed: its connections and the candles published to it.
        /// </summary>
        internal sealed class Feed
        {
            private readonly List<NativeConnection> _connections = new();
            private readonly List<(string Symbol, SimulatedCandle Candle)> _history = new();
            private readonly object _lock = new();
            private readonly string _token;

            public Feed(string token)
            {
                _token = token;
            }

            public void Attach(string token, NativeConnection connection)
            {
                if (_token != null && !string.Equals(_token, token, StringComparison.Ordinal))
                {
                    throw new DxException("Failed to connect: the feed refused the token.");
                }

                lock (_lock)
                {
                    _connections.Add(connection);
                }
            }

            public void Detach(NativeConnection connection)
            {
                lock (_lock)
                {
                    _connections.Remove(connection);
                }
            }

            public NativeConnection[] Connections()
            {
                lock (_lock)
                {
                    return _connections.ToArray();
                }
            }

            /// <summary>
            /// Adds the symbol to the subscription and, for a subscription with a time, queues the
            /// kept candles of that symbol from that time on. Under the feed's lock, so a publish
            /// can't slip in between.
            /// </summary>
            public void Subscribe(NativeSubscription subscription, CandleSymbol symbol)
            {
                lock (_lock)
                {
                    if (!subscription.TryAdd(symbol, out var epoch) || subscription.Time == null)
                    {
                        return;
                    }

                    var from = ToUtc(subscription.Time.Value);
                    var kept = _history
                        .Where(x => Matches(x.Symbol, symbol) && ToUtc(x.Candle.Time) >= from)
                        .Select(x => x.Candle)
                        .ToList();
                    subscription.Post(epoch, symbol, kept);
                }
            }

            public int Publish(string symbol, SimulatedCandle[] candles)
            {
                if (candles.Length == 0)
                {
                    return 0;
                }

                var copies = candles.Select(x => x.For(null)).ToList();
                var batches = 0;
                lock (_lock)
                {
                    _history.AddRange(copies.Select(x => (symbol, x)));
                    foreach (var connection in _connections)
                    {
                        foreach (var subscription in connection.Subscriptions())
                        {
                            foreach (var candleSymbol in subscription.Symbols(out var epoch))
                            {
                                if (Matches(symbol, candleSymbol))
                                {
                                    subscription.Post(epoch, candleSymbol, copies);
                                    batches++;
                                }
                            }
                        }
                    }
                }

                return batches;
            }

            private static bool Matches(string published, CandleSymbol subscribed)
            {
                return published.Contains('{')
                    ? string.Equals(published, subscribed.ToString(), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(published, subscribed.BaseSymbol, StringComparison.OrdinalIgnoreCase);
            }

            private static DateTime ToUtc(DateTime time)
            {
                return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
            }
        }
    }
}
