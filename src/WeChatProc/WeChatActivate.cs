/*
 * Thin wrappers over the WeChat member card API: each method posts its request object as JSON
 * through WeChatApi.CallWithToken and, on success, maps the reply onto a small class whose field
 * names are the API's JSON keys. The classes above are those request and reply shapes; their
 * fields start as empty strings, so an unset field is sent as "" rather than null. Every method
 * returns false with msg set on failure and then leaves its ref output untouched.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    public class Wechatencryptcode
    {
        /// <summary>
        /// Field names are serialized as they stand, so renaming one changes the JSON key that is
        /// sent or read.
        /// </summary>
        public string encrypt_code = string.Empty;
    }

    public class Wechatcode
    {
        public string code = string.Empty;
    }

    public class Wechatgeturl
    {
        public string card_id = string.Empty;
        public string outer_str = string.Empty;
    }

    public class Wechaturl
    {
        public string url = string.Empty;
    }

    public class Wechatinfo
    {
        public string activate_ticket = string.Empty;
    }

    public class WechatActivateCode
    {
        public string membership_number = string.Empty;
        public string code = string.Empty;
        public string card_id = string.Empty;
    }

    public class WechatUnActivateCode
    {
        public string code = string.Empty;
        public string card_id = string.Empty;
        public string reason = string.Empty;
    }

    public class Wechatgetuserinfo
    {
        public string card_id = string.Empty;
        public string code = string.Empty;
    }

    public class Wechatappgetuserinfo
    {
        public string openid = string.Empty;
        public string nickname = string.Empty;
        public string membership_number = string.Empty;
        public string user_card_status = string.Empty;
    }

    /// <summary>
    /// WeChat member card API: card codes, the activation form and the card's state.
    /// </summary>
    public static class WeChatActivate
    {
        public static bool GetCode(ref string msg, ref Wechatcode code, Wechatencryptcode request)
        {
            JObject reply = null;
            if (!Post(ref msg, "card/code/decrypt", request, ref reply))
                return false;
            // ToObject fills only the fields the class has; other keys in the reply, such as
            // errcode, are ignored.
            code = reply.ToObject<Wechatcode>();
            return true;
        }

        public static bool GetUrl(ref string msg, ref Wechaturl url, Wechatgeturl request)
        {
            JObject reply = null;
            if (!Post(ref msg, "card/membercard/activate/geturl", request, ref reply))
                return false;
            url = reply.ToObject<Wechaturl>();
            return true;
        }

        /// <summary>
        /// The form the user filled in when activating; result is its info as JSON.
        /// </summary>
        public static bool GetInfo(ref string msg, ref string result, Wechatinfo request)
        {
            JObject reply = null;
            if (!Post(ref msg, "card/membercard/activatetempinfo/get", request, ref reply))
                return false;
            // The info object is returned as compact JSON; a reply without it still succeeds, with
            // an empty string.
            result = reply["info"] == null ? string.Empty : reply["info"].ToString(Formatting.None);
            return true;
        }

        public static bool ActivateCode(ref string msg, WechatActivateCode request)
        {
            JObject reply = null;
            // Only success or failure matters for this call, so the reply is discarded.
            return Post(ref msg, "card/membercard/activate", request, ref reply);
        }

        public static bool unActivateCode(ref string msg, WechatUnActivateCode request)
        {
            JObject reply = null;
            return Post(ref msg, "card/code/unavailable", request, ref reply);
        }

        public static bool GetuserInfo(ref string msg, ref Wechatappgetuserinfo userInfo, Wechatgetuserinfo request)
        {
            JObject reply = null;
            if (!Post(ref msg, "card/membercard/userinfo/get", request, ref reply))
                return false;
            userInfo = reply.ToObject<Wechatappgetuserinfo>();
            return true;
        }

        private static bool Post(ref string msg, string path, object request, ref JObject reply)
        {
            if (request == null)
            {
                // A null request stops before any call is made, with this fixed text as msg.
                msg = "请求数据为空";
                return false;
            }
            return WeChatApi.CallWithToken(ref msg, path, request, ref reply);
        }
    }
}
