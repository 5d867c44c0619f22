<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="getCouponsInfo.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.getCouponsInfo" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <%: couponList %>
    <form id="form1" runat="server"></form>
</body>
</html>
