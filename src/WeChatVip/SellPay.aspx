<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SellPay.aspx.cs" Inherits="WeChatWeb.WeChatVip.SellPay" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
