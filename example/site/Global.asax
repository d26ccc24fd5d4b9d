<%@ Application Language="C#" %>
<%@ Import Namespace="DotNetNuke.Entities.Portals" %>
<%@ Import Namespace="DotNetNuke.Entities.Tabs" %>
<%@ Import Namespace="DotNetNuke.Services.Exceptions" %>
<script runat="server">
    // DNN's part for the caching module: one portal (id 0) with two pages, that portal's settings for
    // each request, and the module's install step once at start, its failures logged.
    void Application_Start(object sender, EventArgs e)
    {
        var tabs = new TabController();
        tabs.AddTab(new TabInfo { TabID = 1, PortalID = 0, TabName = "Home" });
        tabs.AddTab(new TabInfo { TabID = 2, PortalID = 0, TabName = "About" });
        foreach (string version in new[] { "02.00.00", "05.00.00" })
        {
            try
            {
                new Zalnonor.Dnn.CachingProvider.CachingProviderController().UpgradeModule(version);
            }
            catch (Exception ex)
            {
                Exceptions.LogException(ex);
            }
        }
    }

    void Application_BeginRequest(object sender, EventArgs e)
    {
        Context.Items["PortalSettings"] = new PortalSettings { PortalId = 0, AdministratorRoleName = "Administrators" };
    }
</script>
