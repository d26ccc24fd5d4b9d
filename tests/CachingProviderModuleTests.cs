using System;
using Xunit;

/// <summary>
/// The caching HTTP module in the example site, registered as its web.config registers it.
/// </summary>
[Collection("System.Web")]
public class CachingProviderModuleTests
{
    static readonly Lazy<SiteHost> Site = new Lazy<SiteHost>(() => SiteHost.Start(true));

    [Fact]
    public void RequestsForNoCacheablePageAreLeftToThePage()
    {
        Assert.Contains("No such page", Site.Value.Request("cache.aspx", null, "currenttab=soon"));
        Assert.Contains("No such page", Site.Value.Request("cache.aspx", null, "currenttab=999"));
        Assert.Contains("<title>Example site</title>", Site.Value.Request("Default.aspx", null, "next=/cache.aspx&currenttab=1"));
    }
}
