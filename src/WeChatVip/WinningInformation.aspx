<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WinningInformation.aspx.cs" Inherits="WeChatWeb.WeChatVip.WinningInformation" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
