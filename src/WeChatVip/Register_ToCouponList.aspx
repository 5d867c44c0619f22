<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Register_ToCouponList.aspx.cs" Inherits="WeChatWeb.WeChatVip.Register_ToCouponList" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
