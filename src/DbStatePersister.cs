using System;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;

/// <summary>
/// Keeps page state in the database through ViewStateController; the time part of the key is not
/// used to look it up.
/// </summary>
internal sealed class DbStatePersister : CachingStatePersister
{
    internal DbStatePersister(System.Web.UI.Page pg) : base(pg) { }

    internal override string GetProviderName()
    {
        return DnnCachingProviderParts.ViewState.DbViewStatePersister;
    }
    internal override string LoadState(int portalId, string cacheKey, DateTime cachedTime)
    {
        return new ViewStateController().GetViewState(portalId, cacheKey);
    }

    internal override void SaveState(SessionCacheEntry dto, int sessionHistoryCount)
    {
        new ViewStateController().SaveViewState(dto, sessionHistoryCount);
    }
    internal override void PurgeExpired(int portalId, DateTime toDate)
    {
        // Expiry is left to the database for the given portal and cutoff date.
        new ViewStateController().PurgeViewState(portalId, toDate);
    }
}
