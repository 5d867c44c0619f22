<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Member_s_redemption.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.Member_s_redemption" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
