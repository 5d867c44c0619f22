<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatCRMInterface" %>
