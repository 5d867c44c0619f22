<%@ WebHandler Language="C#" Class="WeChatWeb.SaveWeChatData" %>
