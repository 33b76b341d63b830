<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="UserRelations.aspx.cs" Inherits="RalteNex.OnlineDirectory.UserRelations" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>RalteNex</title>
    <link rel="stylesheet" href="../node_modules/jquery-ui/dist/themes/base/jquery-ui.min.css" />
    <link rel="stylesheet" href="../styles/site.css" />
    <script src="../node_modules/jquery/dist/jquery.min.js"></script>
    <script src="../node_modules/jquery-ui/dist/jquery-ui.min.js"></script>
    <script src="../scripts/directory.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <div class="top-bar">
            <asp:Panel ID="myslidemenu" runat="server" CssClass="menu" />
            <asp:LoginStatus ID="LoginStatus1" runat="server" LogoutAction="RedirectToLoginPage" CssClass="logout" />
        </div>
        <div class="profile">
            <h2><asp:Label ID="DisplayName" runat="server" /></h2>
            <asp:Image ID="ProfileImage" runat="server" ImageUrl="ImageGenerator.aspx" CssClass="profile-image" />
        </div>
        <div class="details">
            <h3><asp:Label ID="RelatedUserHeading" runat="server" /></h3>
            <asp:Panel ID="RelationshipContainer" runat="server" />
        </div>
    </form>
</body>
</html>
