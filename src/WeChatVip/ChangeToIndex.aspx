<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ChangeToIndex.aspx.cs" Inherits="WeChatWeb.WeChatVip.ChangeToIndex" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
