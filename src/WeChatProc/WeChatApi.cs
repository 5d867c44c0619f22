using System;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    /// <summary>
    /// What the WeChat API callers share: a call with the account's access token, nonces and timestamps.
    /// </summary>
    internal static class WeChatApi
    {
        /// <summary>
        /// Calls path with the public account's access token appended (GET without a body, else POST);
        /// false with msg set when there is no token, the call fails or WeChat answers an error.
        /// </summary>
        internal static bool CallWithToken(ref string msg, string path, object body, ref JObject reply)
        {
            string token = Access_token.GetAccess_token().access_token;
            if (string.IsNullOrEmpty(token))
            {
                msg = "获取access_token失败";
                return false;
            }
            return CommonFunction.CallWeChatApi(ref msg, path + (path.Contains("?") ? "&" : "?") + "access_token=" + token, body, ref reply);
        }

        /// <summary>
        /// A random 32-character string for nonce fields.
        /// </summary>
        internal static string NewNonce()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC, as WeChat's timestamps.
        /// </summary>
        internal static string Timestamp()
        {
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
        }
    }
}
