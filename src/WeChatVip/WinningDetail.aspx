<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WinningDetail.aspx.cs" Inherits="WeChatWeb.WeChatVip.WinningDetail" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
