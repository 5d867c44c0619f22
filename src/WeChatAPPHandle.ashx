<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatAPPHandle" %>
