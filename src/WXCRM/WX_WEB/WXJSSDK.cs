/*
 * Returns configuration for a client-side JavaScript SDK. A POST with func=shareconfig sends a
 * JSON WeiXinJSSDKConfig whose url field goes to WeChatPromShareProc.GetConfigShareProc, which
 * fills that same object; the object is returned inside an ErrMsg envelope. Every answered request
 * is logged with its func, the user query value and, for POST, the id. Failures go to the
 * WX_WebError daily file and normal replies to WX_WebLog, both under log.path. Methods other than
 * GET and POST get status 200 with no body.
 */
using System;
using System.Text;

using System.Web;
using System.Data;
using System.Data.SqlClient;

using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;

using WeChatProc.WeChatMsg;
using WeChatProc;
 
using BravaLia.Pub;
using System.Configuration;

namespace WXCRM.WX_WEB
{
    /// <summary>
    /// WXJSSDK 的摘要说明
    /// </summary>
    public class WXJSSDK : IHttpHandler
    {
        /// <summary>
        /// result is object so it can carry the filled config on success; it stays null for Share
        /// and on errors, and errCode 1000 marks any failure.
        /// </summary>
        public class ErrMsg
        {
            public int errCode;
            public object result;
            public string errMessage = string.Empty;
        }
        /// <summary>
        /// Appends a millisecond timestamp line and the error text to the caller's builder, then
        /// writes the whole builder as one entry under today's date.
        /// </summary>
        public static void ProcException_Error(StringBuilder logStr, string e)
        {
            DateTime starttime = DateTime.Now;
            DateTime endtime = DateTime.Now;
            logStr.Append("\r\n").Append(starttime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" Response error, ").Append(starttime.Subtract(endtime).Milliseconds).Append(" ms:");
            logStr.Append("\r\n    ").Append(e);
            BravaLia.Pub.DailyLogFileWriter dl_log = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "WX_WebError");
            dl_log.Write(endtime.ToString("yyyy-MM-dd"), logStr.ToString());
            dl_log.Close();
        }
        /// <summary>
        /// Same layout as ProcException_Error, but framed by Start and End markers and written to
        /// WX_WebLog; used for replies without an error.
        /// </summary>
        public static void ProcException(StringBuilder logStr, string e)
        {
            DateTime starttime = DateTime.Now;
            DateTime endtime = DateTime.Now;
            logStr.Append("\r\n-->Start").Append(starttime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" Response error, ").Append(starttime.Subtract(endtime).Milliseconds).Append(" ms:");
            logStr.Append("\r\n-->").Append(e);
            logStr.Append("\r\n-->End");
            BravaLia.Pub.DailyLogFileWriter dl_log = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "WX_WebLog");
            dl_log.Write(endtime.ToString("yyyy-MM-dd"), logStr.ToString());
            dl_log.Close();
        }
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = System.DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            ErrMsg ret = new ErrMsg();
            try
            {
                string openId = string.Empty;
                if (context.Request["user"] != null && context.Request["user"] != "")
                {
                    openId = context.Request["user"].ToString();
                }
                int id = 0;
                if (context.Request["id"] != null && context.Request["id"] != "")
                {
                    // A non-numeric id makes Convert.ToInt32 throw FormatException, which skips
                    // both method branches and lands in the outer catch with status 500 and no
                    // body.
                    id =Convert.ToInt32(context.Request["id"].ToString());
                }
                string retErrinfo = string.Empty;

                if (context.Request.HttpMethod == "GET")
                {
                    string errorinfo = string.Empty;
                    // retErrinfo is still empty here, so this block always runs.
                    if (retErrinfo.Length == 0)
                    {
                        try
                        {
                            // A GET therefore always gets status 500, with the default envelope
                            // (errCode 0, null result) as its body.
                            context.Response.Status = "500 INTERNAL SERVER ERROR";
                        }
                        catch (Exception ex)
                        {
                            ret.errCode = 1000;
                            errorinfo = ex.Message;
                            retErrinfo = "微信处理错误！";
                            ret.errMessage = retErrinfo;
                        }
                    }
                    // Removing the line breaks from the indented JSON leaves its indentation
                    // spaces, so the reply is one line that still contains those spaces.
                    string retJson = Json_ToShortDateString(ret).Replace("\r\n", "");
                    if (errorinfo.Length > 0)
                    {
                        StringBuilder ret_log = new StringBuilder();
                        ret_log.Append("\r\n\r\n<--function:" + context.Request["func"] + "<----OPENID:" + openId);
                        ProcException_Error(ret_log, errorinfo);
                    }
                    else
                    {
                        StringBuilder ret_log = new StringBuilder();
                        ret_log.Append("\r\n\r\n<--function:" + context.Request["func"] + "<----OPENID:" + openId);
                        ProcException(ret_log, retJson);
                    }
                    context.Response.Write(retJson);
                    return;
                }

                if (context.Request.HttpMethod == "POST")
                {
                    string postdata = Get_POST_Str(context);
                    string errorinfo = string.Empty;
                    if (retErrinfo.Length == 0)
                    {
                        try
                        {
                            string func = context.Request["func"];
                            switch (func)
                            {
                                case "shareconfig":
                                    WeChatProc.WeChatMsg.WeiXinJSSDKConfig sconfig = new WeChatProc.WeChatMsg.WeiXinJSSDKConfig();
                                    sconfig = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.WeChatMsg.WeiXinJSSDKConfig>(postdata);
                                    // sconfig.url is read from the deserialized body; a body that
                                    // deserializes to null throws here and is reported as errCode
                                    // 1000 with the fixed message.
                                    if (WeChatProc.WeChatMsg.WeChatPromShareProc.GetConfigShareProc(ref retErrinfo, ref errorinfo, ref sconfig, sconfig.url) == true)
                                    {
                                        ret.errCode = 0;
                                        ret.errMessage = "";
                                        ret.result = sconfig;
                                    }
                                    else
                                    {
                                        ret.errCode = 1000;
                                        ret.errMessage=retErrinfo;
                                    }
                                    break;
                                // Share does nothing, so the reply is errCode 0 with a null
                                // result.
                                case "Share":
                                    break;
                                default:
                                    // An unknown func sets status 500 but still writes the JSON
                                    // envelope with errCode 0 below.
                                    context.Response.Status = "500 INTERNAL SERVER ERROR";
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            ret.errCode = 1000;
                            // The exception text goes only to the log; the client sees the fixed
                            // message in errMessage.
                            errorinfo = ex.Message;
                            retErrinfo = "微信处理错误！";
                            ret.errMessage = retErrinfo;
                        }
                    }
                    string retJson = Json_ToShortDateString(ret).Replace("\r\n", "");
                    // errorinfo is set only by an exception or by GetConfigShareProc, so a failed
                    // config call that returns no error text is logged as a normal reply.
                    if (errorinfo.Length > 0)
                    {
                        StringBuilder ret_log = new StringBuilder();
                        ret_log.Append("\r\n\r\n<--function:" + context.Request["func"] + "id:" + id + "<----OPENID:" + openId);
                        ProcException_Error(ret_log, errorinfo);
                    }
                    else
                    {
                        StringBuilder ret_log = new StringBuilder();
                        ret_log.Append("\r\n\r\n<--function:" + context.Request["func"] + "id:" + id + "<----OPENID:" + openId);
                        ProcException(ret_log, retJson);
                    }
                    context.Response.Write(retJson);
                    return;
                }
                context.Response.Status = "200 OK";
            }
            catch (Exception ex)
            {
                context.Response.Status = "500 INTERNAL SERVER ERROR";
                StringBuilder ret_log = new StringBuilder();
                ret_log.Append("ljbb_web");
                // The log entry starts with the fixed marker ljbb_web and carries only the
                // exception message.
                ProcException_Error(ret_log, ex.Message);
            }
        }
        /// <summary>
        /// Serializes with indentation and an IsoDateTimeConverter whose format keeps only year,
        /// month and day, so any DateTime in the object loses its time of day.
        /// </summary>
        public string Json_ToShortDateString(Object json)
        {
            Newtonsoft.Json.Converters.IsoDateTimeConverter timeConverter = new Newtonsoft.Json.Converters.IsoDateTimeConverter();
            //这里使用自定义日期格式
            timeConverter.DateTimeFormat = "yyyy'-'MM'-'dd";
            return Newtonsoft.Json.JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented, timeConverter);
        }
        /// <summary>
        /// Reads ContentLength bytes in a loop, because one Read may return fewer. A zero-length
        /// read ends the loop early; the unfilled tail of the buffer then stays as zero bytes and
        /// is decoded with the rest. A ContentLength of 0 gives an empty string.
        /// </summary>
        private string Get_POST_Str(HttpContext context)
        {
            System.IO.Stream s = context.Request.InputStream;
            int count = context.Request.ContentLength;
            Byte[] buffer = new Byte[count];
            int offset = 0;
            while (offset < count)
            {
                int readLen = s.Read(buffer, offset, count - offset);
                if (readLen == 0)
                {
                    break;
                }
                offset += readLen;
            }
            return System.Text.Encoding.UTF8.GetString(buffer);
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
