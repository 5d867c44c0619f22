<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatPromotion.WxUpLoaPictures" %>
