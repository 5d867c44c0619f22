<%@ WebHandler Language="C#" Class="WeChatWeb.SendModelMessage" %>
