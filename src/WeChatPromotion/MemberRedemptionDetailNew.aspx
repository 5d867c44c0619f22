<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="MemberRedemptionDetailNew.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.MemberRedemptionDetailNew" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
