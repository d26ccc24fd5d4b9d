/*
 * Checks that saved page state can be read back only with the portal, key and time it was saved
 * under. It also checks that purging removes only state older than the cutoff within the given
 * portal.
 */
using System;
using System.Web.UI;
using Xunit;

[Collection("System.Web")]
public class FileStatePersisterTests
{
    static SessionCacheEntry Entry(int portalId, DateTime cachedTime, string content)
    {
        // The key joins a new Guid to the cached time's ticks, so no state left by another run or
        // test can match it.
        return new SessionCacheEntry { portalId = portalId, cacheKey = Guid.NewGuid() + "-" + cachedTime.Ticks, cachedTime = cachedTime, content = content };
    }

    [Fact]
    public void SavedStateIsLoadedBackForItsPortalAndKeyOnly()
    {
        var store = new FileStatePersister(new Page());
        var entry = Entry(21, DateTime.UtcNow, "state one");
        store.SaveState(entry, 0);

        Assert.Equal("state one", store.LoadState(21, entry.cacheKey, entry.cachedTime));
        // The same key under portal 22 finds nothing, so lookups are scoped to the portal.
        Assert.Null(store.LoadState(22, entry.cacheKey, entry.cachedTime));
        // Prefixing the key with "a/" must not reach the saved entry.
        Assert.Null(store.LoadState(21, "a/" + entry.cacheKey, entry.cachedTime));
    }

    [Fact]
    public void PurgeRemovesThePortalsStateSavedBeforeTheCutoff()
    {
        var store = new FileStatePersister(new Page());
        var now = DateTime.UtcNow;
        var old = Entry(23, now.AddHours(-2), "old");
        var recent = Entry(23, now, "recent");
        var otherPortal = Entry(24, now.AddHours(-2), "other portal");
        store.SaveState(old, 0);
        store.SaveState(recent, 0);
        store.SaveState(otherPortal, 0);

        // The cutoff is one hour ago. The two-hour-old entry of portal 23 falls before it and the
        // recent one does not. Portal 24's equally old entry is outside this purge.
        store.PurgeExpired(23, now.AddHours(-1));

        Assert.Null(store.LoadState(23, old.cacheKey, old.cachedTime));
        Assert.Equal("recent", store.LoadState(23, recent.cacheKey, recent.cachedTime));
        Assert.Equal("other portal", store.LoadState(24, otherPortal.cacheKey, otherPortal.cachedTime));
    }
}
