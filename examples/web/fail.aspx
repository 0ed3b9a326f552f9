<%@ Page Language="C#" Inherits="MainLibrary.GlobalPage" %>
<script runat="server">
// Fills the session as the vault site does, then fails: GlobalPage.Page_Error mails the session
// (less connstr, imppassword and password), logs it and sends the browser to error.aspx.
void Page_Load(object sender, EventArgs e)
{
    Session["emailfrom"] = "vault@example.com";
    Session["erroremail"] = "admin@example.com";
    Session["mailserver"] = "127.0.0.1";
    Session["username"] = "ann";
    Session["password"] = "ann-secret";
    Session["connstr"] = "DATA SOURCE=db01;User ID=sa;Password=sa-secret;";
    Session["imppassword"] = "imp-secret";
    throw new InvalidOperationException("The vault page failed");
}
</script>
