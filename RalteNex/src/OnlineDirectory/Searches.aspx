<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Searches.aspx.cs" Inherits="RalteNex.OnlineDirectory.Searches" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>RalteNex - Search</title>
    <link rel="stylesheet" href="../node_modules/jquery-ui/dist/themes/base/jquery-ui.min.css" />
    <link rel="stylesheet" href="../styles/site.css" />
    <script src="../node_modules/jquery/dist/jquery.min.js"></script>
    <script src="../node_modules/jquery-ui/dist/jquery-ui.min.js"></script>
    <script src="../scripts/directory.js"></script>
    <script src="../scripts/search.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <div class="top-bar">
            <asp:Panel ID="myslidemenu" runat="server" CssClass="menu" />
            <asp:LoginStatus ID="LoginStatus1" runat="server" LogoutAction="RedirectToLoginPage" CssClass="logout" />
        </div>
        <asp:Panel ID="SearchIdentity" runat="server" CssClass="search-identity" />
        <div class="per-page">
            <asp:Label ID="PerPage" runat="server" AssociatedControlID="DropDownList1" />
            <asp:DropDownList ID="DropDownList1" runat="server">
                <asp:ListItem Value="10" Selected="True">10</asp:ListItem>
                <asp:ListItem Value="25">25</asp:ListItem>
                <asp:ListItem Value="50">50</asp:ListItem>
                <asp:ListItem Value="100">100</asp:ListItem>
            </asp:DropDownList>
        </div>
        <table class="results" id="SearchResults">
            <thead><tr><th></th><asp:PlaceHolder ID="ColPlaceHolder" runat="server" /></tr></thead>
            <tbody id="SearchResultRows"></tbody>
        </table>
        <div id="SearchPaging"></div>
        <div id="AjaxError" class="dialog-panel"></div>
    </form>
</body>
</html>
