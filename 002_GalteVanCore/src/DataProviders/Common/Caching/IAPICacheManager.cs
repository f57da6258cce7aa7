/*
 * Declares a keyed cache of reference-type objects with add, get, contains and remove operations.
 */
using System;

namespace GalteVan.Core.DataProviders.Common.Caching
{
    public interface IAPICacheManager
    {
        /// <summary>
        /// Omitting expiry passes a zero TimeSpan.
        /// </summary>
        void Add<T>(T obj, string key, TimeSpan expiry = new TimeSpan()) where T : class;

        T Get<T>(string key) where T : class;

        bool Contains(string key);

        void Remove(string key);

        void RemoveAll();
    }
}
