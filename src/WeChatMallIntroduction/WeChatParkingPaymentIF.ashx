<%@ WebHandler Language="C#" Class="WeChatWeb.WeChatMallIntroduction.WeChatParkingPaymentIF" %>
