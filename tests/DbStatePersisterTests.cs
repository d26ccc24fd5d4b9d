/*
 * Checks that DbStatePersister returns saved state only for its portal, key and time, that
 * PurgeExpired drops a portal's entries older than a cutoff, and that a history count keeps a
 * session's newest entries. Each test uses its own portal ids.
 */
using System;
using System.Web.UI;
using Xunit;

/// <summary>
/// Tests in one xUnit collection run one at a time, not in parallel.
/// </summary>
[Collection("System.Web")]
public class DbStatePersisterTests
{
    static SessionCacheEntry Entry(int portalId, string sessionId, DateTime cachedTime, string content)
    {
        return new SessionCacheEntry { portalId = portalId, cacheKey = Guid.NewGuid() + "-" + cachedTime.Ticks, sessionId = sessionId, cachedTime = cachedTime, content = content };
    }

    [Fact]
    public void SavedStateIsLoadedBackForItsPortalAndKeyOnly()
    {
        var store = new DbStatePersister(new Page());
        var entry = Entry(31, "session-a", DateTime.UtcNow, "state one");
        store.SaveState(entry, 0);

        Assert.Equal("state one", store.LoadState(31, entry.cacheKey, entry.cachedTime));
        // The same key and time under portal 32 give null, so the portal is part of the lookup.
        Assert.Null(store.LoadState(32, entry.cacheKey, entry.cachedTime));
    }

    [Fact]
    public void PurgeRemovesThePortalsStateSavedBeforeTheCutoff()
    {
        var store = new DbStatePersister(new Page());
        var now = DateTime.UtcNow;
        var old = Entry(33, "session-b", now.AddHours(-2), "old");
        var recent = Entry(33, "session-b", now, "recent");
        var otherPortal = Entry(34, "session-b", now.AddHours(-2), "other portal");
        store.SaveState(old, 0);
        store.SaveState(recent, 0);
        store.SaveState(otherPortal, 0);

        // The cutoff is one hour back, so old (two hours back, portal 33) goes and recent stays;
        // otherPortal is just as old but is in portal 34, so it stays too.
        store.PurgeExpired(33, now.AddHours(-1));

        Assert.Null(store.LoadState(33, old.cacheKey, old.cachedTime));
        Assert.Equal("recent", store.LoadState(33, recent.cacheKey, recent.cachedTime));
        Assert.Equal("other portal", store.LoadState(34, otherPortal.cacheKey, otherPortal.cachedTime));
    }

    [Fact]
    public void HistoryCountKeepsOnlyTheSessionsNewestEntries()
    {
        var store = new DbStatePersister(new Page());
        var now = DateTime.UtcNow;
        string session = Guid.NewGuid().ToString();
        var first = Entry(35, session, now.AddMinutes(-3), "first");
        var second = Entry(35, session, now.AddMinutes(-2), "second");
        var otherSession = Entry(35, Guid.NewGuid().ToString(), now.AddMinutes(-2), "other session");
        var third = Entry(35, session, now.AddMinutes(-1), "third");
        store.SaveState(first, 2);
        store.SaveState(second, 2);
        store.SaveState(otherSession, 2);
        store.SaveState(third, 2);

        // With a history count of 2, saving third gave the session three entries, so the oldest,
        // first, was dropped; otherSession belongs to another session and neither counted nor
        // went.
        Assert.Null(store.LoadState(35, first.cacheKey, first.cachedTime));
        Assert.Equal("second", store.LoadState(35, second.cacheKey, second.cachedTime));
        Assert.Equal("third", store.LoadState(35, third.cacheKey, third.cachedTime));
        Assert.Equal("other session", store.LoadState(35, otherSession.cacheKey, otherSession.cachedTime));
    }
}
