<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="login.aspx.cs" Inherits="RalteNex.login" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>RalteNex</title>
    <link rel="stylesheet" href="node_modules/jquery-ui/dist/themes/base/jquery-ui.min.css" />
    <link rel="stylesheet" href="styles/site.css" />
    <script src="node_modules/jquery/dist/jquery.min.js"></script>
    <script src="node_modules/jquery-ui/dist/jquery-ui.min.js"></script>
    <script src="scripts/directory.js"></script>
    <script src="scripts/login.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager2" runat="server" EnablePageMethods="true" />
        <div class="login-box">
            <asp:Login ID="DefaultLogin" runat="server" OnAuthenticate="DefaultLogin_Authenticate"
                DisplayRememberMe="false" TitleText="RalteNex" />
        </div>
        <asp:Panel ID="changepasswd_Dialog" runat="server" CssClass="dialog-panel" ToolTip="<%$ Resources:LocalizedText, MainMenu_changepassword %>">
            <p><asp:Label ID="dlblusername" runat="server" AssociatedControlID="dtxtusername" Text="User Name:" /><br /><asp:TextBox ID="dtxtusername" runat="server" /></p>
            <p><asp:Label ID="dlbloldpwd" runat="server" AssociatedControlID="dtxtoldpwd" Text="<%$ Resources:LocalizedText, ppolicy_message_12 %>" /><br /><asp:TextBox ID="dtxtoldpwd" runat="server" TextMode="Password" /></p>
            <p><asp:Label ID="dlblnewpwd" runat="server" AssociatedControlID="dtxtnewpwd" Text="<%$ Resources:LocalizedText, ppolicy_message_14 %>" /><br /><asp:TextBox ID="dtxtnewpwd" runat="server" TextMode="Password" /></p>
            <p><asp:Label ID="dlblconfirmpwd" runat="server" AssociatedControlID="dtxtconfirmpwd" Text="<%$ Resources:LocalizedText, ppolicy_message_15 %>" /><br /><asp:TextBox ID="dtxtconfirmpwd" runat="server" TextMode="Password" /></p>
            <div class="changepwd-answer"></div>
        </asp:Panel>
        <asp:Panel ID="Changepwd_warning" runat="server" CssClass="dialog-panel ui-state-highlight warning-text"><asp:Literal runat="server" Text="<%$ Resources:LocalizedText, error_msg_037 %>" /></asp:Panel>
        <asp:Panel ID="Changepwd_warning2" runat="server" CssClass="dialog-panel ui-state-highlight warning-text"><asp:Literal runat="server" Text="<%$ Resources:LocalizedText, warning_msg_019 %>" /></asp:Panel>
        <asp:Panel ID="Changepwd_warning_cannot" runat="server" CssClass="dialog-panel ui-state-error warning-text"><asp:Literal runat="server" Text="<%$ Resources:LocalizedText, error_msg_031 %>" /></asp:Panel>
        <asp:Panel ID="Toomany_attempts_warning" runat="server" CssClass="dialog-panel ui-state-error warning-text"><asp:Literal runat="server" Text="<%$ Resources:LocalizedText, warning_msg_039 %>" /></asp:Panel>
    </form>
</body>
</html>
