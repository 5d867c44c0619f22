<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatPromotion.WeChatBuyCouponsIF1" %>
