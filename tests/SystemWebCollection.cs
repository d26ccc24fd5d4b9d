using DotNetNuke.Data;
using Xunit;

/// <summary>
/// The tests that start System.Web. Under Mono, once System.Web has started, the test's App.config is
/// no longer read, so the data provider reads its connection string before any of them runs; and
/// they run one at a time.
/// </summary>
[CollectionDefinition("System.Web")]
public class SystemWebCollection : ICollectionFixture<SystemWebCollection>
{
    public SystemWebCollection()
    {
        DataProvider.Instance();
    }
}
