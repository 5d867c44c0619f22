<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WeChatUpdate.aspx.cs" Inherits="WeChatWeb.WeChatUpdate" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
