using System;
using System.Configuration;
using Newtonsoft.Json;

namespace WeChatProc.WeChatMsg
{
    /// <summary>
    /// What a page passes to wx.config of the JS-SDK.
    /// </summary>
    public class WeiXinJSSDKConfig
    {
        public string url = string.Empty;
        public string appId = string.Empty;
        public string timestamp = string.Empty;
        public string nonceStr = string.Empty;
        public string signature = string.Empty;
    }

    /// <summary>
    /// The cardExt of the JS-SDK's wx.addCard for the mall's member card.
    /// </summary>
    public class WeiXinJSSDKAddCardConfig
    {
        public string cardId = string.Empty;
        public string timestamp = string.Empty;
        public string nonce_str = string.Empty;
        public string signature = string.Empty;
    }

    public static class WeChatPromShareProc
    {
        /// <summary>
        /// Signs the JS-SDK config for the page at url with the jsapi ticket. On failure retErr is
        /// the message for the page and errInfo the detail for the log.
        /// </summary>
        public static bool GetConfigShareProc(ref string retErr, ref string errInfo, ref WeiXinJSSDKConfig config, string url)
        {
            string ticket = Access_token.GetAccess_token().ticket;
            if (string.IsNullOrEmpty(ticket))
            {
                retErr = "获取jsapi_ticket失败";
                errInfo = retErr;
                return false;
            }
            if (config == null)
                config = new WeiXinJSSDKConfig();
            config.url = url ?? string.Empty;
            config.appId = ConfigurationManager.AppSettings["appId"];
            config.timestamp = WeChatApi.Timestamp();
            config.nonceStr = WeChatApi.NewNonce();
            config.signature = CommonFunction.Get_SHA_Method1("jsapi_ticket=" + ticket + "&noncestr=" + config.nonceStr
                + "&timestamp=" + config.timestamp + "&url=" + config.url);
            return true;
        }
    }

    public static class WeChatAddCard
    {
        /// <summary>
        /// Signs the member card (setting cardId) for wx.addCard with the wx_card ticket; reply is the
        /// config as JSON. On failure result is the error.
        /// </summary>
        public static bool GetAddCard(ref string result, ref string reply, ref WeiXinJSSDKAddCardConfig config)
        {
            string ticket = Access_token.GetAccess_token().ticket_wxcard;
            if (string.IsNullOrEmpty(ticket))
            {
                result = "获取卡券api_ticket失败";
                return false;
            }
            if (config == null)
                config = new WeiXinJSSDKAddCardConfig();
            config.cardId = ConfigurationManager.AppSettings["cardId"];
            config.timestamp = WeChatApi.Timestamp();
            config.nonce_str = WeChatApi.NewNonce();
            string[] parts = { ticket, config.timestamp, config.cardId, config.nonce_str };
            Array.Sort(parts, StringComparer.Ordinal);
            config.signature = CommonFunction.Get_SHA_Method1(string.Concat(parts));
            reply = JsonConvert.SerializeObject(config);
            return true;
        }
    }
}
