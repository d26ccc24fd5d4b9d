/*
 * Keeps cached page output in a static two-level map, from tab ID to cache key to item, so every
 * instance in the AppDomain shares one store and nothing survives a restart. Expired items are not
 * removed on a timer. Instead, a lookup drops the expired item it finds, GetItemCount prunes the
 * tab before counting, and the purge methods sweep whole tabs or portals. Removing or purging a
 * tab discards its inner map, and SaveCachedOutput recreates it on the next save.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using DotNetNuke.Entities.Tabs;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;

namespace Zalnonor.Dnn.CachingProvider.OutputCache
{
    public class MemoryOutputCachingProvider : OutputCachingProviderBase
    {
        #region Private Properties

        /// <summary>
        /// Concurrent maps at both levels let requests read, save and purge at the same time
        /// without locks.
        /// </summary>
        private static ConcurrentDictionary<int, ConcurrentDictionary<string, CachedOutput>> _outputCaches =
                            new ConcurrentDictionary<int, ConcurrentDictionary<string, CachedOutput>>();

        #endregion

        #region Private Methods

        internal ConcurrentDictionary<string, CachedOutput> GetTabCache(int tabId)
        {
            ConcurrentDictionary<string, CachedOutput> _tabItems;
            // Yields null for a tab that has never saved anything or has been removed; callers
            // check for it.
            _outputCaches.TryGetValue(tabId, out _tabItems);
            return _tabItems;
        }

        internal CachedOutput GetCachedItem(int tabId, string cacheKey)
        {
            ConcurrentDictionary<string, CachedOutput> _tabItems = GetTabCache(tabId);
            if (_tabItems != null)
            {
                CachedOutput cacheItem;
                if (_tabItems.TryGetValue(cacheKey, out cacheItem))
                {
                    // An expired item is removed as it is found and reported as a miss, so memory
                    // is reclaimed lazily.
                    if (cacheItem.isExpired == false)
                    {
                        return cacheItem;
                    }
                    _tabItems.TryRemove(cacheKey, out cacheItem);
                }
            }
            return null;
        }

        internal void RemoveExpiredEntries(ConcurrentDictionary<string, CachedOutput> tabCache)
        {
            // The query is lazy and runs over the live dictionary; ConcurrentDictionary allows
            // removal while enumerating, so no snapshot is needed.
            var cacheItems = tabCache.Where(c => c.Value.isExpired);
            CachedOutput removed;
            foreach (var expired in cacheItems)
            {
                tabCache.TryRemove(expired.Key, out removed);
            }
        }

        #endregion

        public override int GetItemCount(int tabId)
        {
            ConcurrentDictionary<string, CachedOutput> _tabItems = GetTabCache(tabId);
            if (_tabItems != null)
            {
                // Pruning first means the count covers only items that can still be served.
                RemoveExpiredEntries(_tabItems);
                return _tabItems.Count;
            }
            else
            {
                return 0;
            }
        }

        public override byte[] GetOutput(int tabId, string cacheKey)
        {
            CachedOutput cacheItem = GetCachedOutput(tabId, cacheKey);
            if (cacheItem != null)
            {
                return cacheItem.output;
            }
            else
            {
                return null;
            }
        }

        public override void Remove(int tabId)
        {
            // Drops the tab's whole inner map; for a tab with no map this does nothing.
            _outputCaches.TryRemove(tabId, out ConcurrentDictionary<string, CachedOutput> _tabItems);
        }

        [Obsolete("This method was deprecated in 5.2.1")]
        public override void PurgeCache()
        {
            // Clears the entries of every tab in every portal.
            _outputCaches.Clear();
            base.PurgeCache();
        }

        public override void PurgeCache(int portalId)
        {
            TabCollection tc = new DotNetNuke.Entities.Tabs.TabController().GetTabsByPortal(portalId);
            ConcurrentDictionary<string, CachedOutput> _tabItems;
            foreach (var t in tc)
            {
                // Only tabs listed for this portal are dropped; other portals keep their entries.
                _outputCaches.TryRemove(t.Value.TabID, out _tabItems);
            }
            base.PurgeCache(portalId);
        }

        [Obsolete("This method was deprecated in 5.2.1")]
        public override void PurgeExpiredItems()
        {
            foreach (var cache in _outputCaches)
            {
                var cacheItems = cache.Value.Where(c => c.Value.isExpired);
                CachedOutput cacheItem;
                foreach (var expired in cacheItems)
                {
                    cache.Value.TryRemove(expired.Key, out cacheItem);
                }
            }
            base.PurgeExpiredItems();
        }

        public override void PurgeExpiredItems(int portalId)
        {
            TabCollection tc = new DotNetNuke.Entities.Tabs.TabController().GetTabsByPortal(portalId);
            ConcurrentDictionary<string, CachedOutput> _tabItems;
            foreach (var t in tc)
            {
                // Tabs with no inner map have nothing to prune and are skipped.
                if (_outputCaches.TryGetValue(t.Value.TabID, out _tabItems) == false)
                {
                    continue;
                }
                RemoveExpiredEntries(_tabItems);
            }
            base.PurgeExpiredItems(portalId);
        }

        internal override CachedOutput GetCachedOutput(int tabId, string cacheKey)
        {
            return this.GetCachedItem(tabId, cacheKey);
        }

        internal override void SaveCachedOutput(CachedOutput cacheItem)
        {
            if (this.IsCacheKeyEnabled(DnnCachingProviderParts.OutputCache.MemoryOutputCachingProvider) == false)
            {
                return;
            }
            // GetOrAdd creates the tab's map on its first save; the new map passed in is discarded
            // when one already exists.
            ConcurrentDictionary<string, CachedOutput> currTabItems = _outputCaches.GetOrAdd(cacheItem.tabId, new ConcurrentDictionary<string, CachedOutput>());
            // Saving an existing key replaces the old item outright, whether or not it had
            // expired.
            currTabItems.AddOrUpdate(cacheItem.cacheKey, cacheItem, (a, b) =>
            {
                return cacheItem;
            });
        }
    }
}
