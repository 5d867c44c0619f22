<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="RentLease.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.RentLease" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
