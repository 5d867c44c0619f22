<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatCardActivate" %>
