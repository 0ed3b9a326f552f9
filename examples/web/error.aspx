<%@ Page Language="C#" %>
<html><body>An error occurred; the site's administrator has been told.</body></html>
