<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Details.aspx.cs" Inherits="RalteNex.OnlineDirectory.Details" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>RalteNex - Details</title>
    <link rel="stylesheet" href="../node_modules/jquery-ui/dist/themes/base/jquery-ui.min.css" />
    <link rel="stylesheet" href="../styles/site.css" />
    <script src="../node_modules/jquery/dist/jquery.min.js"></script>
    <script src="../node_modules/jquery-ui/dist/jquery-ui.min.js"></script>
    <script type="text/javascript">
        var accusername = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["accusername"])) %>';
        var userdateformat = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["userdateformat"])) %>';
        var passwordpolicy = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["passwordpolicy"])) %>';
        var cannotchangepwd = '<%= HttpUtility.JavaScriptStringEncode(Convert.ToString(Session["cannotchangepwd"])) %>';
    </script>
    <script src="../scripts/directory.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
        <div class="top-bar">
            <asp:Panel ID="myslidemenu" runat="server" CssClass="menu" />
            <asp:LoginStatus ID="LoginStatus1" runat="server" LogoutAction="RedirectToLoginPage" CssClass="logout" />
        </div>
        <div class="profile">
            <h2><asp:Label ID="DisplayName" runat="server" /></h2>
            <asp:Image ID="ProfileImage" runat="server" ImageUrl="ImageGenerator.aspx" CssClass="profile-image" />
            <h3><asp:Label ID="HighlightHeader" runat="server" /></h3>
            <asp:Panel ID="HighlightContainer" runat="server" CssClass="highlight" />
        </div>
        <div class="details">
            <h3><asp:Label ID="DetailsHeading" runat="server" /></h3>
            <asp:Panel ID="accordion" runat="server" />
            <h3><asp:Label ID="ExtensionsHeader" runat="server" /></h3>
            <asp:Panel ID="ExtensionContainer" runat="server" />
            <h3><asp:Label ID="RelatedUserHeading" runat="server" /></h3>
            <asp:Panel ID="RelationshipContainer" runat="server" />
            <h3><asp:Label ID="NoteHeader" runat="server" /></h3>
            <asp:Panel ID="NotesContainer" runat="server" />
        </div>

        <asp:Panel ID="dialog" runat="server" CssClass="dialog-panel" />
        <asp:Panel ID="dialog_extension" runat="server" CssClass="dialog-panel" />
        <asp:Panel ID="Delete_Notice" runat="server" CssClass="dialog-panel" />
        <asp:Panel ID="AjaxError" runat="server" CssClass="dialog-panel" />
        <asp:Panel ID="Add_Relation" runat="server" CssClass="dialog-panel">
            <input type="text" id="RelationSearch" autocomplete="off" />
            <div id="RelationResults"></div>
        </asp:Panel>
        <asp:Panel ID="dialog_details" runat="server" CssClass="dialog-panel" />
        <asp:Panel ID="address_presets" runat="server" CssClass="dialog-panel" />
        <asp:Panel ID="ChangeProfileImage" runat="server" CssClass="dialog-panel">
            <iframe id="ProfileImageFrame" src="about:blank" style="border:0;width:100%;height:140px"></iframe>
        </asp:Panel>
        <asp:Panel ID="Note_Dialog" runat="server" CssClass="dialog-panel">
            <asp:Panel ID="AddNoteContainer" runat="server">
                <p><asp:Label ID="AddNoteTitle_text" runat="server" AssociatedControlID="AddNoteTitle" /><br /><asp:TextBox ID="AddNoteTitle" runat="server" MaxLength="255" /></p>
                <p><asp:Label ID="AddNoteStart_text" runat="server" /><br /><input type="text" id="AddNoteStart" readonly="readonly" /><asp:TextBox ID="altInputAddNoteStart" runat="server" style="display:none" /></p>
                <p><asp:Label ID="AddNoteEnd_text" runat="server" /><br /><input type="text" id="AddNoteEnd" readonly="readonly" /><asp:TextBox ID="altInputAddNoteEnd" runat="server" style="display:none" /></p>
                <p><asp:Label ID="AddNoteText_text" runat="server" AssociatedControlID="AddNoteText" /><br /><asp:TextBox ID="AddNoteText" runat="server" TextMode="MultiLine" Rows="6" Columns="40" /></p>
            </asp:Panel>
        </asp:Panel>
        <asp:Panel ID="changepasswd_Dialog" runat="server" CssClass="dialog-panel" ToolTip="<%$ Resources:LocalizedText, MainMenu_changepassword %>">
            <p><asp:Label ID="dlblusername" runat="server" AssociatedControlID="dtxtusername" Text="User Name:" /><br /><asp:TextBox ID="dtxtusername" runat="server" ReadOnly="true" /></p>
            <p><asp:Label ID="dlbloldpwd" runat="server" AssociatedControlID="dtxtoldpwd" Text="<%$ Resources:LocalizedText, ppolicy_message_12 %>" /><br /><asp:TextBox ID="dtxtoldpwd" runat="server" TextMode="Password" /></p>
            <p><asp:Label ID="dlblnewpwd" runat="server" AssociatedControlID="dtxtnewpwd" Text="<%$ Resources:LocalizedText, ppolicy_message_14 %>" /><br /><asp:TextBox ID="dtxtnewpwd" runat="server" TextMode="Password" /></p>
            <p><asp:Label ID="dlblconfirmpwd" runat="server" AssociatedControlID="dtxtconfirmpwd" Text="<%$ Resources:LocalizedText, ppolicy_message_15 %>" /><br /><asp:TextBox ID="dtxtconfirmpwd" runat="server" TextMode="Password" /></p>
            <div class="changepwd-answer"></div>
        </asp:Panel>
        <asp:Panel ID="Changepwd_warning" runat="server" CssClass="dialog-panel ui-state-error warning-text"><asp:Literal runat="server" Text="<%$ Resources:LocalizedText, error_msg_031 %>" /></asp:Panel>
    </form>
</body>
</html>
