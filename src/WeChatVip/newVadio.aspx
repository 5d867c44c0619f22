<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="newVadio.aspx.cs" Inherits="WeChatWeb.WeChatVip.newVadio" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
