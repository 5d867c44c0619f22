<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatUser" %>
