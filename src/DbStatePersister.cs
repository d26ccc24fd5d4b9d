using System;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;

/// <summary>
/// Keeps page state in the database through ModuleUpgrader; the time part of the key is not used to
/// look it up.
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
        string serializedContent = new ModuleUpgrader().GetPortalSetting(portalId, cacheKey);
        return serializedContent;
    }

    internal override void SaveState(SessionCacheEntry dto, int penaltyPercent)
    {
        new ModuleUpgrader().SaveModuleCache(dto, penaltyPercent);
    }
    internal override void PurgeExpired(int portalId, DateTime toDate)
    {
        // Expiry is left to the database for the given portal and cutoff date.
        new ModuleUpgrader().SetCacheExpiry(portalId, toDate);
    }
}
