<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="CarManagement.aspx.cs" Inherits="WeChatWeb.WeChatMallIntroduction.CarManagement" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
