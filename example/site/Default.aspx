<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Example site</title></head>
<body>
    <ul>
        <li><a href="cache.aspx?currenttab=1">Home</a></li>
        <li><a href="cache.aspx?currenttab=2">About</a></li>
        <li><a href="Admin.aspx">Caching Settings</a></li>
    </ul>
</body>
</html>
