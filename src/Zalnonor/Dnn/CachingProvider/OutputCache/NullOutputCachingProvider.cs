/*
 * Output caching provider that stores nothing: saves are ignored, lookups return null, counts are
 * 0, and the purge methods only forward to the base class.
 */
using System;

namespace Zalnonor.Dnn.CachingProvider.OutputCache
{
	public class NullOutputCachingProvider : OutputCachingProviderBase
	{
		#region Public Overrides
        public override int GetItemCount(int tabId)
        {
            return 0;
        }

        public override byte[] GetOutput(int tabId, string cacheKey)
        {
            return null;
        }

        public override void Remove(int tabId)
        {
        }

        [Obsolete("This method was deprecated in 5.2.1")]
        public override void PurgeCache()
        {
            base.PurgeCache();
        }

        public override void PurgeCache(int portalId)
        {
            base.PurgeCache(portalId);
        }

        [Obsolete("This method was deprecated in 5.2.1")]
        public override void PurgeExpiredItems()
        {
            base.PurgeExpiredItems();
        }

        public override void PurgeExpiredItems(int portalId)
        {
            base.PurgeExpiredItems(portalId);
        }

		#endregion

        internal override CachedOutput GetCachedOutput(int tabId, string cacheKey)
        {
            return null;
        }

        /// <summary>
        /// Returns without the IsCacheKeyEnabled check the other providers make, since nothing is
        /// stored either way.
        /// </summary>
        internal override void SaveCachedOutput(CachedOutput cacheItem)
        {
            return;
        }
    }
}
