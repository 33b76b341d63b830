<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ImageUpload.aspx.cs" Inherits="RalteNex.OnlineDirectory.ImageUpload" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>RalteNex - Image</title>
    <link rel="stylesheet" href="../styles/site.css" />
</head>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <asp:Panel ID="ErrorMsg" runat="server" />
        <asp:FileUpload ID="FileUpload" runat="server" accept=".jpg,.jpeg,image/jpeg" />
        <asp:Button ID="Button1" runat="server" Text="<%$ Resources:LocalizedText, MainMenu_MyDetails_Add_ProfileImage %>" OnClick="Button1_Click" />
        <asp:Button ID="Button2" runat="server" Text="<%$ Resources:LocalizedText, MainMenu_MyDetails_remove_ProfileImage %>" OnClick="Button2_Click" />
    </form>
</body>
</html>
