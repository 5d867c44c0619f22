/*
 * Serves a JSON endpoint for the WeChat side. A GET returns the current access token and its two
 * tickets, and a POST runs one menu or attention setup job chosen by the func parameter. Every
 * reply is an ErrMsg serialized with Json.NET, so callers always get the same shape. errCode stays
 * 0 on success and becomes 1000 on any failure, and the details are kept in the shared static log
 * rather than in the reply.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using Newtonsoft.Json;
using BravaLia.Pub;
using WeChatProc;

namespace WeChatWeb
{
    /// <summary>
    /// SaveWeChatData 的摘要说明
    /// </summary>
    public class SaveWeChatData : IHttpHandler
    {
        /// <summary>
        /// Reply body for both methods. Fields left unset keep their empty-string or zero defaults,
        /// so a POST reply carries only result or an error and leaves the ticket fields empty.
        /// </summary>
        public class ErrMsg
        {
            public int errCode = 0;
            public string errMessage = string.Empty;
            public string result = string.Empty;
            public string ticket = string.Empty;
            public string ticket_wxcard = string.Empty;//调用微信卡券时的票据
        }

        private static BFLogFactory.LogWriter _log = new BFLogFactory.LogWriter("WeChatInterface");

        /// <summary>
        /// The writer is static, so every request shares one writer under the WeChatInterface log
        /// name; the getter rebuilds it only if it was ever set to null.
        /// </summary>
        public BFLogFactory.LogWriter bfLog
        {
            get
            {
                if (_log == null)
                    _log = new BFLogFactory.LogWriter("WeChatInterface");
                return _log;

            }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            // An expiry in the past plus no-cache keeps browsers and proxies from reusing a token
            // reply.
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            // The body is read and logged for every method, but only the SetMenuToWechat case uses
            // it, as the menu JSON.
            string paraJsonStr = CommonFunction.Get_POST_Str(context);//读请求正文
            ErrMsg responseMsg = new ErrMsg();
            try
            {
                bfLog.Info("SaveWeChatData-Request", context.Request.Url, paraJsonStr);
                if (context.Request.HttpMethod == "GET")//分享到朋友圈时获取ticket_wxcard
                {
                    Access_token access_tokenEntity = Access_token.GetAccess_token();
                    responseMsg.result = access_tokenEntity.access_token;
                    responseMsg.ticket = access_tokenEntity.ticket;
                    responseMsg.ticket_wxcard = access_tokenEntity.ticket_wxcard;
                }
                if (context.Request.HttpMethod == "POST")
                {
                    string msg = string.Empty;
                    string rtnString = string.Empty;
                    bool processResult = false;

                    string compType = context.Request["func"];
                    // An unknown or missing func matches no case, leaves processResult false and
                    // msg empty, and so yields errCode 1000 with a blank message.
                    switch (compType)
                    {
                        case "SetMenuToWechat": //创建菜单

                            // A fresh access token is fetched on each call because creating the
                            // menu needs one, unlike the other two jobs.
                            string accessToken = WeChatProc.Access_token.GetAccess_token().access_token;
                            processResult = WeChatProc.WeChatMsg.WeChatSetLocationCache.SetMenuToWeChat(ref msg, ref rtnString, accessToken, paraJsonStr);
                            bfLog.Info("SaveWeChatData-SetMenuToWechat-Result", processResult, msg, rtnString);
                            break;
                        case "SetMenu": //初始化菜单信息到EseaySite的MenuInfo
                            processResult = WeChatProc.WeChatMsg.WeChatSetLocationCache.SetMenu(ref msg, ref rtnString);
                            bfLog.Info("SaveWeChatData-SetMenu-Result", processResult, msg, rtnString);
                            break;
                        case "SetUserAttention":
                            processResult = WeChatProc.WeChatMsg.WeChatSetLocationCache.SetUserAttention(ref msg, ref rtnString);
                            bfLog.Info("SaveWeChatData-SetUserAttention-Result", processResult, msg, rtnString);
                            break;
                    }
                    if (processResult)
                    {
                        responseMsg.result = "ok";
                    }
                    else
                    {
                        responseMsg.errCode = 1000;
                        responseMsg.errMessage = msg;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the log keeps the exception; the client sees a fixed message.
                bfLog.Error("SaveWeChatData-Exception", context.Request.Url, ex);
                responseMsg.errCode = 1000;
                responseMsg.errMessage = "服务器发生异常";
            }
            string result = JsonConvert.SerializeObject(responseMsg);
            context.Response.Write(result);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
