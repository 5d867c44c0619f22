<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="GiftCardTransferOrder.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.GiftCardTransferOrder" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
