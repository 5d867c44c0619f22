<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WeChatCodeCouponList.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.WeChatCodeCouponList" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
