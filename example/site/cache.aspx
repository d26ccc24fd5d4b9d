<%@ Page Language="C#" %>
<%@ Import Namespace="DotNetNuke.Common" %>
<%@ Import Namespace="DotNetNuke.Entities.Tabs" %>
<script runat="server">
    // Renders the page (tab) that currenttab names, as DNN's page handler would.
    protected override void OnLoad(EventArgs e)
    {
        int tabId;
        TabInfo tab = int.TryParse(Request.QueryString["currenttab"], out tabId) ? new TabController().GetTab(tabId, Globals.GetPortalSettings().PortalId, false) : null;
        if (tab == null)
        {
            Response.StatusCode = 404;
        }
        TabName.Text = tab == null ? "No such page" : tab.TabName;
        RenderedAt.Text = DateTime.UtcNow.ToString("u");
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Page</title></head>
<body>
    <h1><asp:Literal ID="TabName" runat="server" /></h1>
    <p>Rendered at <asp:Literal ID="RenderedAt" runat="server" /></p>
</body>
</html>
