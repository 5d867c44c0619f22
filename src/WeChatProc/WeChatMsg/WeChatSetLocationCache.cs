/*
 * Fetches data from WeChat and stores it as JSON files under the site's WeChatData folder, or
 * pushes a menu to WeChat. Each method returns a bool, puts errors in msg and writes rtn only on
 * the paths noted below. The follower list is collected across several paged calls before anything
 * is saved.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeChatProc.WeChatMsg
{
    /// <summary>
    /// The account's menu and followers, sent to WeChat or kept in the site's WeChatData folder.
    /// </summary>
    public static class WeChatSetLocationCache
    {
        /// <summary>
        /// Creates the menu described by menuJson; rtn = WeChat's reply.
        /// </summary>
        public static bool SetMenuToWeChat(ref string msg, ref string rtn, string accessToken, string menuJson)
        {
            JObject reply = null;
            // A null menu becomes "" so the call stays a POST, because CallWeChatApi uses GET only
            // for a null body; the token is the caller's, not the cached one.
            bool done = CommonFunction.CallWeChatApi(ref msg, "cgi-bin/menu/create?access_token=" + accessToken, menuJson ?? string.Empty, ref reply);
            // reply is set whenever WeChat answered with JSON, so rtn carries its errcode and
            // errmsg even when done is false.
            if (reply != null)
                rtn = reply.ToString(Formatting.None);
            return done;
        }

        /// <summary>
        /// Reads the current menu from WeChat into WeChatData/MenuInfo.json; rtn = the menu.
        /// </summary>
        public static bool SetMenu(ref string msg, ref string rtn)
        {
            JObject reply = null;
            if (!WeChatApi.CallWithToken(ref msg, "cgi-bin/menu/get", null, ref reply))
                return false;
            // A reply without menu saves "{}".
            string menu = reply["menu"] == null ? "{}" : reply["menu"].ToString(Formatting.None);
            if (!Save(ref msg, "MenuInfo.json", menu))
                return false;
            rtn = menu;
            return true;
        }

        /// <summary>
        /// Reads every follower's openid, page by page, into WeChatData/UserAttention.json; rtn = their count.
        /// </summary>
        public static bool SetUserAttention(ref string msg, ref string rtn)
        {
            JArray openids = new JArray();
            string next = string.Empty;
            while (true)
            {
                JObject reply = null;
                if (!WeChatApi.CallWithToken(ref msg, "cgi-bin/user/get?next_openid=" + Uri.EscapeDataString(next), null, ref reply))
                    return false;
                JArray page = reply["data"] == null ? null : reply["data"]["openid"] as JArray;
                if (page == null || page.Count == 0)
                    break;
                foreach (JToken openid in page)
                    openids.Add(openid);
                string following = (string)reply["next_openid"] ?? string.Empty;
                // Stops on an empty next_openid or one equal to the last, so a repeated reply
                // cannot loop forever; e.g. 25000 followers in pages of 10000 take four calls:
                // three pages, then an empty one.
                if (following.Length == 0 || following == next)
                    break;
                next = following;
            }
            // A failed page returns before this point, so the file is written only after every
            // page has been read.
            if (!Save(ref msg, "UserAttention.json", openids.ToString(Formatting.None)))
                return false;
            rtn = openids.Count.ToString();
            return true;
        }

        private static bool Save(ref string msg, string fileName, string text)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeChatData");
                Directory.CreateDirectory(dir);
                // UTF-8 without a byte order mark, replacing the whole file.
                File.WriteAllText(Path.Combine(dir, fileName), text, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                CommonFunction.BfLog.Error("WeChatSetLocationCache", fileName, ex);
                return false;
            }
        }
    }
}
