<%@ WebHandler Language="C#" Class="WeChatWeb.CALVOLIO" %>
