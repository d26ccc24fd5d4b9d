<%@ Page Language="C#" %>
<%@ Register TagPrefix="zc" TagName="Settings" Src="~/DesktopModules/DnnCachingProvider/Settings.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Caching Settings</title>
</head>
<body>
    <form id="Form" runat="server">
        <zc:Settings ID="CachingSettings" runat="server" />
    </form>
</body>
</html>
