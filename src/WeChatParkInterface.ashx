<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatParkInterface" %>
