<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="MembershipCard.aspx.cs" Inherits="WeChatWeb.WeChatHtml.MembershipCard" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
