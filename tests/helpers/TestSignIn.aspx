<%@ Page Language="C#" %>
<%-- Tests only, copied into the test run's copy of the web root and never shipped: it puts a user into
     session the way DefaultLogin_Authenticate does after Broker.Login, behind which the licence check stays. --%>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        RalteNex.User u = new RalteNex.User();
        if (!u.CheckCredentials(Request["user"], Request["password"], true)) { Response.Write("refused"); return; }
        u.Language = Request.UserLanguages != null && Request.UserLanguages.Length > 0 ? Request.UserLanguages[0].ToUpper() : "EN-GB";
        RalteNex.Permissions p = new RalteNex.Permissions();
        Session["Permissions"] = p.GetUserPermissions(u.UserId) ? p : null;
        Session["User"] = u;
        System.Web.Security.FormsAuthentication.SetAuthCookie(u.Username, false);
        Response.Write("ok");
    }
</script>
