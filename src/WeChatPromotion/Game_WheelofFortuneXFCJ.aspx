<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Game_WheelofFortuneXFCJ.aspx.cs" Inherits="WeChatWeb.WeChatPromotion.Game_WheelofFortuneXFCJ" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title><%= V_ZYTIT %></title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
