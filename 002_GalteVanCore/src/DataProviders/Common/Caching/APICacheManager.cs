/*
 * A thread-safe key/value cache whose entries expire by wall-clock UTC time. Expired entries are
 * never swept in the background; they are dropped only when Get or Contains finds them expired.
 */
using System;
using System.Collections.Concurrent;

namespace GalteVan.Core.DataProviders.Common.Caching
{
    /// <summary>
    /// In-memory cache of API answers. An entry expires once its expiry has passed; an expiry of
    /// zero or less keeps nothing.
    /// </summary>
    public class APICacheManager : IAPICacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries = new();

        /// <summary>
        /// The default expiry is TimeSpan.Zero, so calling Add without an expiry silently stores
        /// nothing. Adding again with the same key overwrites the value and resets its expiry.
        /// </summary>
        public void Add<T>(T obj, string key, TimeSpan expiry = new TimeSpan()) where T : class
        {
            if (key == null || obj == null || expiry <= TimeSpan.Zero)
            {
                return;
            }

            _entries[key] = (obj, DateTime.UtcNow.Add(expiry));
        }

        public T Get<T>(string key) where T : class
        {
            // If the stored value is not a T, the as-cast yields null, so a type mismatch looks
            // the same as a miss.
            return key != null && TryGetLive(key, out var value) ? value as T : null;
        }

        public bool Contains(string key)
        {
            return key != null && TryGetLive(key, out _);
        }

        public void Remove(string key)
        {
            if (key != null)
            {
                _entries.TryRemove(key, out _);
            }
        }

        public void RemoveAll()
        {
            _entries.Clear();
        }

        private bool TryGetLive(string key, out object value)
        {
            value = null;
            if (!_entries.TryGetValue(key, out var entry))
            {
                return false;
            }

            // Expiry is exclusive: an entry added with 10 s is gone on a read at exactly +10 s.
            // Removal happens here, lazily, during the read.
            if (entry.ExpiresUtc <= DateTime.UtcNow)
            {
                _entries.TryRemove(key, out _);
                return false;
            }

            value = entry.Value;
            return true;
        }
    }
}
