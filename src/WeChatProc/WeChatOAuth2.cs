/*
 * Two-step web login: a request without a code is redirected to WeChat's authorize page, and the
 * request that comes back with a code exchanges it, together with the app secret, for the user's
 * openid.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    /// <summary>
    /// WeChat web login: the page is sent to WeChat's authorize address and comes back with a code for the user.
    /// </summary>
    public class WeChatOAuth2
    {
        public class ZReturnOpenId
        {
            public string access_token = string.Empty;
            public string openid = string.Empty;
            public string unionid = string.Empty;
        }

        public class getUserInfo
        {
            public string openid = string.Empty;
            public string unionid = string.Empty;
        }

        public bool ZPageCallbackNew(Page page, string pageUrl, ref ZReturnOpenId openId, ref string erro)
        {
            string appId = ConfigurationManager.AppSettings["appId"];
            string code = page.Request.QueryString["code"];
            if (string.IsNullOrEmpty(code))
            {
                // endResponse false leaves the page running, so the caller must stop its own work
                // when false comes back; erro stays unchanged on this path.
                page.Response.Redirect(ConfigurationManager.AppSettings["wxOpenUrl"] + "connect/oauth2/authorize?appid=" + appId
                    + "&redirect_uri=" + HttpUtility.UrlEncode(pageUrl) + "&response_type=code&scope=snsapi_userinfo&state=STATE#wechat_redirect", false);
                return false;
            }
            string msg = string.Empty;
            JObject reply = null;
            // A code works only once, so reloading the returned address fails here with WeChat's
            // error in erro.
            if (!CommonFunction.CallWeChatApi(ref msg, "sns/oauth2/access_token?appid=" + appId + "&secret=" + ConfigurationManager.AppSettings["appsecret"]
                + "&code=" + HttpUtility.UrlEncode(code) + "&grant_type=authorization_code", null, ref reply))
            {
                erro = msg;
                return false;
            }
            openId = reply.ToObject<ZReturnOpenId>();
            // A reply without openid resets openId and returns the whole reply as the error.
            if (string.IsNullOrEmpty(openId.openid))
            {
                openId = new ZReturnOpenId();
                erro = reply.ToString(Formatting.None);
                return false;
            }
            return true;
        }
    }
}
