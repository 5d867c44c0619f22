<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatPayInformation" %>
