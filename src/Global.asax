<%@ Application Codebehind="Global.asax.cs" Inherits="WeChatWeb.Global" Language="C#" %>
