<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="FindCar.aspx.cs" Inherits="WeChatWeb.WeChatMallIntroduction.FindCar" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
