/*
 * Runs the WeChat web login steps for the front end over JSON POST. It exchanges an authorization
 * code for the user's openid, fetches the unionid when the first exchange lacks it, and gates
 * concurrency on the coupon pages. ProcessRequest parses a WeChatParamInfo, routes on optype and
 * always replies with a WeChatPageInfo, where code 0 means success, 1 a failed or invalid request,
 * 2 a server exception and 3 a full coupon page. Between the first two steps, the WeChat access
 * token travels to the client only as a TripleDES-encrypted temptoken, keyed by des3_key with the
 * current day string as IV.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using BFLogFactory;
using WeChatProc;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace WeChatWeb
{
    /// <summary>
    /// WeChatOAuth2 的摘要说明
    /// </summary>
    public class WeChatUser : IHttpHandler
    {
        //请求格式：
        //{"optype":"getsecoundid","code":"微信的code值"}
        //{"optype":"getpagestatus","counterType":"coupon"}   coupon,codecoupon
        private string des3_key = "REPLACE_WITH_24_CHAR_KEY";
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            string paraJsonStr = CommonFunction.Get_POST_Str(context);//读请求正文
            // Unwraps a JSON object sent as an escaped string. Escaped quotes become plain quotes,
            // then a quote before an opening brace or after a closing brace is dropped, so a
            // quoted, backslash-escaped object ends up as the bare object.
            paraJsonStr = paraJsonStr.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");

            WeChatPageInfo pageInfo = new WeChatPageInfo();
            pageInfo.code = "1";
            try
            {
                WeChatParamInfo paramInfo = JsonConvert.DeserializeObject<WeChatParamInfo>(paraJsonStr);
                // The method is checked after parsing. A body Json.NET cannot parse throws and
                // gives code 2 even on a GET, while a valid body sent by GET gives code 1.
                if (paramInfo == null || string.IsNullOrEmpty(paramInfo.optype) || !context.Request.HttpMethod.ToUpper().Equals("POST"))
                {
                    pageInfo.msg = "参数无效";
                    context.Response.Write(JsonConvert.SerializeObject(pageInfo));
                    return;
                }
                if (paramInfo.optype.Equals("getsecoundid"))//获取openid
                {
                    pageInfo = GetWeChatOpenIdInfo(paramInfo);
                }
                else if (paramInfo.optype.Equals("getfirstid"))//获取unionid
                {
                    pageInfo = GetWeChatUnionIdInfo(paramInfo);
                }
                else if (paramInfo.optype.Equals("getpagestatus")) //获取定制化活动逻辑处理
                {
                    pageInfo = GetPageStatus(paramInfo);
                }
                else
                {
                    pageInfo.msg = "请求类型无效";
                }
            }
            catch (Exception ex)
            {
                CommonFunction.InterfaceLog.Error("WeChatUser-Request.Exception", context.Request.Url, "Exception", ex.Message);
                pageInfo.code = "2";
                pageInfo.msg = "服务器繁忙，请稍后重试。";
            }
            context.Response.Write(JsonConvert.SerializeObject(pageInfo));
        }

        /// <summary>
        /// Exchanges the code for an openid. When WeChat also returns a unionid, it is sent back as
        /// firstId at once; otherwise the access token is encrypted into temptoken so a later
        /// getfirstid call can fetch the unionid.
        /// </summary>
        public WeChatPageInfo GetWeChatOpenIdInfo(WeChatParamInfo paramInfo)
        {
            WeChatPageInfo pageInfo = new WeChatPageInfo();
            pageInfo.code = "1";
            // The app id and secret come from BaseConfigurationInfo; if either is empty,
            // GetWeChatOpenId fails with an empty msg, so the client gets code 1 and no message.
            BaseConfigurationInfo paraInfo = new BaseConfigurationInfo();
            try
            {
                WeChatOAuth2.ZReturnOpenId openidInfo = null;
                string msg = string.Empty;
                if (GetWeChatOpenId(paraInfo.WeChatAppId, paraInfo.WeChatAppSecret, paramInfo.code, out openidInfo, out msg) && !string.IsNullOrEmpty(openidInfo.openid))
                {
                    pageInfo.code = "0";
                    pageInfo.secoundId = openidInfo.openid;
                    if (string.IsNullOrEmpty(openidInfo.unionid))
                    {
                        pageInfo.temptoken = DES3Encrypt(openidInfo.access_token, des3_key, getNeedDateString(), "UTF-8");
                    }
                    else pageInfo.firstId = openidInfo.unionid;
                }
                else
                    pageInfo.msg = msg;
            }
            catch (Exception ex)
            {
                pageInfo.code = "2";
                pageInfo.msg = "系统繁忙，请稍后再试。";
                CommonFunction.BfLog.Error("WeChatUser.ashx-GetWeChatOpenIdInfo-Exception", ex);
            }
            return pageInfo;
        }

        /// <summary>
        /// Second step for users whose openid exchange lacked a unionid: decrypts temptoken back to
        /// the access token and calls the userinfo API with it and secoundId.
        /// </summary>
        public WeChatPageInfo GetWeChatUnionIdInfo(WeChatParamInfo paramInfo)
        {
            WeChatPageInfo pageInfo = new WeChatPageInfo();
            pageInfo.code = "1";
            BaseConfigurationInfo paraInfo = new BaseConfigurationInfo();
            WeChatOAuth2.getUserInfo userInfo = null;
            string msg = string.Empty;
            string access_token = string.Empty;

            if (!string.IsNullOrEmpty(paramInfo.temptoken))
            {
                // Decryption uses the current day string, so only a temptoken made in the same
                // 03:00-to-03:00 window decrypts to the original token. A token that is not valid
                // Base64, or fails padding, gives an empty string.
                access_token = DES3Decrypt(paramInfo.temptoken, des3_key, getNeedDateString(), "UTF-8");
            }
            // There is no try here, so an exception from the request or from parsing reaches
            // ProcessRequest and becomes code 2.
            if (GetWeChatUserInfo(access_token, paramInfo.secoundId, out userInfo, out msg) && !string.IsNullOrEmpty(userInfo.unionid))
            {
                pageInfo.code = "0";
                pageInfo.secoundId = userInfo.openid;
                pageInfo.firstId = userInfo.unionid;
            }
            else
                pageInfo.msg = msg;
            return pageInfo;
        }

        /// <summary>
        /// Wraps the counter check: code 0 lets the page through, and code 3 tells the client to
        /// wait, with its countdown and retry interval taken from configuration.
        /// </summary>
        public WeChatPageInfo GetPageStatus(WeChatParamInfo paramInfo)
        {
            WeChatPageInfo pageInfo = new WeChatPageInfo();
            pageInfo.code = "1";

            if (GetPageStatus(paramInfo.counterType))
            {
                pageInfo.code = "0";
            }
            else
            {
                BaseConfigurationInfo paraInfo = new BaseConfigurationInfo();
                pageInfo.code = "3";
                // Convert.ToInt32 throws on non-numeric settings, and ProcessRequest turns that
                // exception into code 2.
                pageInfo.waittotalsec = Convert.ToInt32(paraInfo.WaitTotalSec);
                pageInfo.reqintervalsec = Convert.ToInt32(paraInfo.ReqIntervalSec);
                pageInfo.msg = "活动人数过多，请稍后再试。";
            }
            return pageInfo;
        }

        /// <summary>
        /// 请求微信登录接口，获取openid等参数
        /// </summary>
        /// <param name="appid">微信配置参数</param>
        /// <param name="appsecret">微信配置参数</param>
        ///  <param name="tpcode">微信授权的code</param>
        /// <param name="openidInfo">微信openid等参数</param>
        /// <param name="msg">消息内容</param>
        /// <returns>是否成功</returns>
        public bool GetWeChatOpenId(string appid, string appsecret, string tpcode, out WeChatOAuth2.ZReturnOpenId openidInfo, out string msg)
        {
            bool retResult = false;
            openidInfo = null;
            msg = string.Empty;
            // Empty inputs fail before any request is sent, leaving msg empty.
            if (string.IsNullOrEmpty(appid) || string.IsNullOrEmpty(appsecret) || string.IsNullOrEmpty(tpcode))
                return retResult;

            //获取openid
            string requestStr = System.Configuration.ConfigurationManager.AppSettings["wxApiUrl"] + "sns/oauth2/access_token?appid=" + appid +
                "&secret=" + appsecret + "&code=" + tpcode + "&grant_type=authorization_code";
            string respStr = string.Empty;

            retResult = WeChatProc.CommonFunction.SendHttpGetRequest(ref msg, requestStr, ref respStr);
            // Token values are masked before logging, e.g. "access_token":"abc" is logged as
            // "access_token":"***". The appsecret in the URL is masked too, which the earlier
            // empty check allows, since string.Replace rejects an empty search string.
            string logRespStr = string.IsNullOrEmpty(respStr) ? respStr : Regex.Replace(respStr, "\"(access_token|refresh_token)\"\\s*:\\s*\"[^\"]*\"", "\"$1\":\"***\"");
            CommonFunction.BfLog.Info("获取OpenId-GetWeChatOpenId", requestStr.Replace(appsecret, "***"), logRespStr, msg);
            if (retResult)
            {
                openidInfo =  JsonConvert.DeserializeObject<WeChatOAuth2.ZReturnOpenId>(respStr);
                // A reply that parses but has no openid, such as a WeChat error object, counts as
                // a failure.
                if (openidInfo == null || string.IsNullOrEmpty(openidInfo.openid))
                {
                    msg = "微信会员信息获取失败";
                    retResult = false;
                }
            }
            else
                CommonFunction.BfLog.Error("WeChatUser.ashx-GetWeChatOpenId", msg);
            return retResult;
        }

        public bool GetWeChatUserInfo(string access_token, string openid, out WeChatOAuth2.getUserInfo userScopeInfo, out string msg)
        {
            bool retResult = false;
            string respStr = string.Empty;
            msg = string.Empty;
            userScopeInfo = null;
            //获取unionid
            string requestStr = System.Configuration.ConfigurationManager.AppSettings["wxApiUrl"] + "sns/userinfo?access_token=" + access_token +
                "&openid=" + openid + "&lang=zh_CN";

            retResult = WeChatProc.CommonFunction.SendHttpGetRequest(ref msg, requestStr, ref respStr);
            // Masking is skipped for an empty token because string.Replace throws on an empty
            // search string.
            string logRequestStr = string.IsNullOrEmpty(access_token) ? requestStr : requestStr.Replace(access_token, "***");
            CommonFunction.BfLog.Info("获取unionid-GetWeChatUserInfo", logRequestStr, respStr, msg);
            if (retResult)
            {
                userScopeInfo = JsonConvert.DeserializeObject<WeChatOAuth2.getUserInfo>(respStr);
                // Success needs a unionid; a profile without one is reported as a failure.
                if (userScopeInfo == null || string.IsNullOrEmpty(userScopeInfo.unionid))
                {
                    msg = "微信会员信息获取失败";
                    retResult = false;
                }
            }
            else
            {
                userScopeInfo = null;
                CommonFunction.BfLog.Error("WeChatUser.ashx-GetWeChatUserInfo", msg);
            }
            respStr = null;
            return retResult;
        }

        /// <summary>
        /// 转换时间戳
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static long ConvertDateTimeToInt(DateTime time)
        {
            // Returns milliseconds since the Unix epoch taken in local time; a tick is 100 ns, so
            // dividing the tick gap by 10000 gives milliseconds.
            DateTime d = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
            return (time.Ticks - d.Ticks) / 10000;
        }

        /// <summary>
        /// 页面处理逻辑：如果counterType有值，则统计counterType页面访问量
        /// </summary>
        /// <param name="counterType"></param>
        /// <returns></returns>
        public bool GetPageStatus(string counterType)
        {
            // true means the page may proceed. Only the coupon and codecoupon types are gated; any
            // other or empty type passes.
            bool retResult = true;
            if (string.IsNullOrEmpty(counterType))
                return retResult;
            if (counterType != "coupon" && counterType != "codecoupon")
                return retResult;
            int couponMaxNum = 0;
            try
            {
                BaseConfigurationInfo paraInfo = new BaseConfigurationInfo();
                couponMaxNum = Convert.ToInt32(paraInfo.CounterCoupon);
            }
            catch { couponMaxNum = 0; }
            if (couponMaxNum > 0)//如果为0 不限制用户访问量
            {
                // The counter is raised and lowered in the same call, so it measures how many
                // requests are inside this check at once. For example, with a limit of 100, a
                // value of 101 from Inc refuses this request, and Dec always runs so the slot is
                // given back.
                if (CommonFunction.clientCouponCounter.Inc(1) > couponMaxNum)
                {
                    retResult = false;
                }
                CommonFunction.clientCouponCounter.Dec(1);
            }
            return retResult;
        }

        /// <summary>
        ///  DES3/CBC/PKCS7 加密
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key">加密的key 长度为24</param>
        /// <param name="iv">8最长为8位</param>
        /// <param name="codeType"></param>
        /// <returns></returns>
        public String DES3Encrypt(String data, String key, String iv, String codeType = "UTF-8")
        {
            // TripleDES needs a 16- or 24-byte key and an 8-byte IV, and other lengths make the
            // setters throw. The key and IV strings are turned into bytes with codeType, so an
            // eight-digit day string gives exactly 8 bytes in UTF-8.
            TripleDESCryptoServiceProvider des3 = new TripleDESCryptoServiceProvider();
            Encoding encoding = Encoding.GetEncoding(codeType);
            des3.Key = encoding.GetBytes(key);
            des3.Mode = CipherMode.CBC;
            des3.Padding = PaddingMode.PKCS7;
            des3.IV = encoding.GetBytes(iv);
            ICryptoTransform DESEncrypt = des3.CreateEncryptor();
            byte[] Buffer = encoding.GetBytes(data);
            // The cipher bytes are returned as Base64 so they fit in a JSON string.
            return Convert.ToBase64String(DESEncrypt.TransformFinalBlock(Buffer, 0, Buffer.Length));

        }
        /// <summary>
        ///  DES3/CBC/PKCS7 解密
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key">加密的key 长度为24</param>
        /// <param name="iv">8最长为8位</param>
        /// <param name="codeType"></param>
        /// <returns></returns>
        public String DES3Decrypt(String data, String key, String iv, String codeType = "UTF-8")
        {
            TripleDESCryptoServiceProvider des3 = new TripleDESCryptoServiceProvider();
            Encoding encoding = Encoding.GetEncoding(codeType);
            des3.Key = encoding.GetBytes(key);
            des3.Mode = CipherMode.CBC;
            des3.Padding = PaddingMode.PKCS7;
            des3.IV = encoding.GetBytes(iv);
            ICryptoTransform DESDecrypt = des3.CreateDecryptor();
            String result = "";
            try
            {
                byte[] Buffer = Convert.FromBase64String(data);
                result = encoding.GetString(DESDecrypt.TransformFinalBlock(Buffer, 0, Buffer.Length));
            }
            catch (Exception) { }
            return result;
        }
        private string getNeedDateString()
        {
            DateTime now = DateTime.Now;
            // The day rolls over at 03:00 rather than at midnight: at 02:00 this returns the
            // previous day's yyyyMMdd, and at 03:00 it returns today's.
            if (now.Hour < 3)
            {
                now = now.AddDays(-1);
                return now.ToString("yyyyMMdd");
            }
            else
            {
                return now.ToString("yyyyMMdd");
            }
        }
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Request body: Json.NET fills the fields from the matching JSON keys and leaves absent ones
    /// null.
    /// </summary>
    public class WeChatParamInfo
    {
        public string optype;//用于区分请求类型
        public string code;//用户微信授权码 
        public string secoundId;
        public string temptoken;
        public string counterType;//取值coupon和codecoupon
    }

    [Serializable]
    public class WeChatPageInfo
    {
        public string code; //共通返回状态码，不为"0"时返回提示信息
        public string msg;//返回提示消息
        public string firstId;
        public string secoundId;
        public string temptoken;//获取到用户secoundID，服务器更新firstId时需要使用(设置为access_token)
        /// <summary>
        /// The defaults are serialized in every reply; GetPageStatus overwrites them from
        /// configuration only for code 3.
        /// </summary>
        public int waittotalsec = 30;//前端开始倒计时等待时间
        public int reqintervalsec = 5;//请求间隔时间
    }
}
