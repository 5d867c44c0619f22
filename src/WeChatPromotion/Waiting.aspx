<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Waiting.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.Waiting" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
