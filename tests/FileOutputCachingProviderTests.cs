/*
 * Checks that the file output cache counts only unexpired entries and clears them per portal. The
 * test registers two tabs under one portal and writes cache entries straight into their folders.
 * It then compares the provider's per-tab counts before and after a portal-wide purge.
 */
using System;
using System.IO;
using DotNetNuke.Entities.Tabs;
using Zalnonor.Dnn.CachingProvider.OutputCache;
using Xunit;

[Collection("System.Web")]
public class FileOutputCachingProviderTests
{
    /// <summary>
    /// An entry laid out as SaveCachedOutput writes it: "key.Settings" beside "key.Data" in the tab's folder.
    /// </summary>
    static void WriteEntry(int tabId, string cacheKey, DateTime expiryTime)
    {
        string folder = FileOutputCachingProvider.GetTabCachePath(tabId);
        // The expiry is written as milliseconds since the Unix epoch inside the "\/Date(...)\/"
        // JSON form. An expiry ten minutes ahead becomes the current epoch milliseconds plus
        // 600000.
        long ms = (long)(expiryTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        File.WriteAllText(Path.Combine(folder, cacheKey + ".Settings"), "{\"expiryTime\":\"\\/Date(" + ms + ")\\/\",\"headers\":null,\"cookies\":null}");
        File.WriteAllText(Path.Combine(folder, cacheKey + ".Data"), "<html>" + cacheKey + "</html>");
    }

    [Fact]
    public void CountLeavesOutExpiredEntriesAndDropsToZeroAfterThePortalsCacheIsCleared()
    {
        var provider = new FileOutputCachingProvider();
        foreach (int tabId in new[] { 3101, 3102 })
        {
            // The folder is deleted first because entries left from an earlier run would add to
            // the counts asserted below.
            string folder = FileOutputCachingProvider.GetTabDirectory(tabId, false);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            // Both tabs are registered under portal 31, the portal that PurgeCache is later given,
            // so the one purge is expected to reach both tabs' entries.
            new TabController().AddTab(new TabInfo { TabID = tabId, PortalID = 31 });
        }
        WriteEntry(3101, "live-one", DateTime.UtcNow.AddMinutes(10));
        WriteEntry(3102, "live-two", DateTime.UtcNow.AddMinutes(10));
        WriteEntry(3102, "expired", DateTime.UtcNow.AddMinutes(-10));

        // Three entries exist, but the one that expired ten minutes ago is not counted, which
        // leaves 1 + 1 = 2.
        Assert.Equal(2, provider.GetItemCount(3101) + provider.GetItemCount(3102));

        provider.PurgeCache(31);

        Assert.Equal(0, provider.GetItemCount(3101) + provider.GetItemCount(3102));
    }
}
