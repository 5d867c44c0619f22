<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatPayCodeInformation" %>
