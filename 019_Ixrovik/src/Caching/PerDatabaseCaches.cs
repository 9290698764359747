/*
 * Keeps one lazily built cache object per database, keyed by database name, so two Database
 * instances with the same name share a cache. Reads take no lock. Writers copy the dictionary,
 * change the copy and swap the reference, so a reader always sees a complete dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;

namespace Ixrovik.Caching
{
    public class PerDatabaseCaches<TCache>
    {
        private readonly Func<Database, TCache> _constructor;
        private readonly object _syncRoot = new();
        private Dictionary<string, TCache> _caches = new();

        public PerDatabaseCaches(Func<Database, TCache> constructor)
        {
            _constructor = constructor;
        }

        public TCache GetCache(Database db)
        {
            TCache cache;
            // Lock-free fast path; the check is repeated inside the lock so two racing callers do
            // not both build a cache.
            if (!_caches.TryGetValue(db.Name, out cache))
            {
                lock (_syncRoot)
                {
                    if (_caches.TryGetValue(db.Name, out cache))
                        return cache;

                    // The constructor runs while the lock is held, so builds for different
                    // databases run one after another.
                    var newDict = _caches.ToDictionary(c => c.Key, c => c.Value);
                    newDict[db.Name] = cache = _constructor(db);
                    _caches = newDict;
                }
            }

            return cache;
        }

        public void Remove(Database db)
        {
            lock (_syncRoot)
            {
                _caches = _caches
                    .Where(c => c.Key != db.Name)
                    .ToDictionary(c => c.Key, c => c.Value);
            }
        }

        public void Clear()
        {
            // Replaces the reference without taking the lock; a concurrent add may copy the old
            // dictionary and bring its entries back.
            _caches = new Dictionary<string, TCache>();
        }
    }
}
