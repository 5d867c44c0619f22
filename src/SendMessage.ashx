<%@ WebHandler Language="C#" Class="WeChatWeb.SendMessage" %>
