/*
 * Startup and background-state logging: InitiateData fills the access-token cache once, and
 * WriteToLog records the state passed in.
 */
using System;

namespace WeChatProc.WeChatPlat
{
    public static class WeChatPlatform
    {
        /// <summary>
        /// Gets the access token once at start and logs the outcome; never throws.
        /// </summary>
        public static void InitiateData()
        {
            try
            {
                Access_token token = Access_token.GetAccess_token();
                // GetAccess_token returns empty strings instead of throwing when WeChat fails, so
                // this line tells the two outcomes apart.
                CommonFunction.BfLog.Info("WeChatPlatform.InitiateData", string.IsNullOrEmpty(token.access_token) ? "no access token" : "access token ready");
            }
            catch (Exception ex)
            {
                CommonFunction.BfLog.Error("WeChatPlatform.InitiateData", ex);
            }
        }
    }

    public static class WeChatBackgroundProc
    {
        public static void WriteToLog(string state)
        {
            // "1" logs "started"; any other value, null included, is logged as "state " followed
            // by it.
            CommonFunction.BfLog.Info("WeChatBackgroundProc", state == "1" ? "started" : "state " + state);
        }
    }
}
