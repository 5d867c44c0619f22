<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatPromotion.UpLoaPictures" %>
