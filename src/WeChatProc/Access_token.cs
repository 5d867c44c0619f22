/*
 * Fetches the access token and both tickets from WeChat and keeps them in a static cache until
 * shortly before they expire. All callers share one lock, so only one fetch runs at a time and the
 * others wait for its result. On failure it logs and returns an object with empty strings that is
 * not cached, so the next call tries again.
 */
using System;
using System.Configuration;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    /// <summary>
    /// The public account's access token with its JS-SDK and card tickets, cached until they expire.
    /// </summary>
    public class Access_token
    {
        public string access_token = string.Empty;
        public string ticket = string.Empty;
        public string ticket_wxcard = string.Empty;

        private static readonly object cacheLock = new object();
        private static Access_token cached;
        private static DateTime expires = DateTime.MinValue;

        public static Access_token GetAccess_token()
        {
            lock (cacheLock)
            {
                if (cached != null && DateTime.Now < expires)
                    return cached;
                Access_token token = new Access_token();
                string msg = string.Empty;
                JObject reply = null;
                if (CommonFunction.CallWeChatApi(ref msg, "cgi-bin/token?grant_type=client_credential&appid=" + ConfigurationManager.AppSettings["appId"]
                    + "&secret=" + ConfigurationManager.AppSettings["appsecret"], null, ref reply))
                {
                    // A reply without expires_in counts as 7200 seconds.
                    int seconds = (int?)reply["expires_in"] ?? 7200;
                    string accessToken = (string)reply["access_token"];
                    JObject jsapi = null, card = null;
                    // Both tickets are requested with the fresh token; if either call fails,
                    // nothing is cached, not even the token.
                    if (CommonFunction.CallWeChatApi(ref msg, "cgi-bin/ticket/getticket?type=jsapi&access_token=" + accessToken, null, ref jsapi)
                        && CommonFunction.CallWeChatApi(ref msg, "cgi-bin/ticket/getticket?type=wx_card&access_token=" + accessToken, null, ref card))
                    {
                        token.access_token = accessToken;
                        token.ticket = (string)jsapi["ticket"];
                        token.ticket_wxcard = (string)card["ticket"];
                        cached = token;
                        // Refreshes 300 seconds early: with 7200 the cache lasts 6900 seconds, and
                        // an expires_in under 300 makes every call fetch again.
                        expires = DateTime.Now.AddSeconds(seconds - 300);
                        return token;
                    }
                }
                CommonFunction.BfLog.Error("GetAccess_token", msg);
                return token;
            }
        }
    }
}
