<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatInterface" %>
