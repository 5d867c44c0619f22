<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="GiftCardAccountSafe.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.GiftCardAccountSafe" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
