<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatPromotion.WeChatGIftCardPaymentIF" %>
