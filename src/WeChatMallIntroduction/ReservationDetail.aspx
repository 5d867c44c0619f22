<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ReservationDetail.aspx.cs" Inherits="WeChatWeb.WeChatMallIntroduction.ReservationDetail" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
