/*
 * Stores page output in the database by creating a new OutputCacheController for each operation:
 * reads, item counts, per-tab removal, purges and saves. GetOutput returns the cached bytes, or
 * null when no entry exists. PurgeExpiredItems(portalId) calls the same controller PurgeExpired as
 * the parameterless overload, then passes the portal id to the base.
 */
using System;
using Zalnonor.Dnn.CachingProvider;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;

namespace Zalnonor.Dnn.CachingProvider.OutputCache
{
	public class DbOutputCachingProvider : OutputCachingProviderBase
	{
		

		#region Public methods
		
		public override int GetItemCount(int tabId)
		{
			return new OutputCacheController().GetItemCount(tabId);
		}

		public override byte[] GetOutput(int tabId, string cacheKey)
		{
			CachedOutput cache = GetCachedOutput(tabId, cacheKey);
			return cache != null ? cache.output : null;
		}

		public override void Remove(int tabId)
		{
			new OutputCacheController().RemoveTabCache(tabId);
		}

		[Obsolete("This method was deprecated in 5.2.1")]
		public override void PurgeCache()
		{
			new OutputCacheController().ClearCache();
			base.PurgeCache();
		}

		public override void PurgeCache(int portalId)
		{
			new OutputCacheController().PurgePortalCache(portalId);
			base.PurgeCache(portalId);
		}

		[Obsolete("This method was deprecated in 5.2.1")]
		public override void PurgeExpiredItems()
		{
			new OutputCacheController().PurgeExpired();
			base.PurgeExpiredItems();
		}

		public override void PurgeExpiredItems(int portalId)
		{
			new OutputCacheController().PurgeExpired();
			base.PurgeExpiredItems(portalId);
		}

		#endregion Public methods


		
		#region Internal methods

		internal override CachedOutput GetCachedOutput( int tabId, string cacheKey )
		{
			return new OutputCacheController().GetOutputByKey(tabId, cacheKey);
		}

		internal override void SaveCachedOutput(CachedOutput cache)
		{
		  // The save is skipped when the base reports this provider's part as not enabled; reads
		  // are not checked this way.
		  if (!IsCacheKeyEnabled(DnnCachingProviderParts.OutputCache.DbOutputCachingProvider)) return;

			new OutputCacheController().AddCacheItem(cache);
		}

		#endregion
	}
}
