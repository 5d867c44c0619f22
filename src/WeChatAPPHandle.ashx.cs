/*
 * Serves a JSON endpoint for the WeChat app side. A GET runs the CRM test message send in
 * WeChatProc.WeChatSendMassage. A POST is routed by the "service" request value to one WeChatProc
 * operation: card add config, code or URL lookup, info, card activation or deactivation, user
 * info, or a CRM message send. Each route parses the raw POST body into that operation's input
 * type, calls it, and records the outcome in one ErrMsg, which is serialized as the reply. Every
 * request and reply is appended to a daily data log, and an exception inside the dispatch is
 * written to an error log and turns into a 500 status. ASP.NET builds a new handler for each
 * request, so no state carries over between calls.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using WeChatProc;
using CrmBaseClass = WeChatProc.CrmBaseClass;
using Newtonsoft.Json;
using BravaLia.Pub;


namespace WeChatWeb
{
    /// <summary>
    /// WeChatAPP 的摘要说明
    /// </summary>
    public class WeChatAPPHandle : IHttpHandler
    {
        //数据日志路径
        public void writedatalog(string sb)
        {
            DateTime timestart = DateTime.Now;

            // The log directory comes from the "log.release" app setting. A new DailyLogFileWriter
            // is opened and closed on every call, so no writer is held between log lines.
            string _DateDir = System.Configuration.ConfigurationManager.AppSettings["log.release"];
            DailyLogFileWriter dlfw = new DailyLogFileWriter(_DateDir, "datalog");
            // The entry is keyed by today's date as yyyy-MM-dd, taken once when the method starts.
            // A null message is written as an empty string, so the writer always receives text.
            dlfw.Write(timestart.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            dlfw.Close();
        }

        //错误日志路径
        public void writeerrorlog(string sb)
        {
            DateTime timestart = DateTime.Now;

            // This works the same way as writedatalog, except that the writer is opened under the
            // "errorlog" name. That keeps exception text apart from the request and reply trace.
            string _DateDir = System.Configuration.ConfigurationManager.AppSettings["log.release"];
            DailyLogFileWriter dlfw = new DailyLogFileWriter(_DateDir, "errorlog");
            dlfw.Write(timestart.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            dlfw.Close();
        }

        /// <summary>
        /// The steps run in a fixed order: set the headers, read and log the raw body, branch on
        /// the HTTP method, then write the reply once at the end from xMsg.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {

            string result = "";
            string sReqData = "";
            DateTime timestart = DateTime.Now;
            string sJsonReqData = "";
            string sJsonResData = "";
            string postdata = ""; ;
            string sRspWXMessage = "";

            // The reply is always JSON in UTF-8. The past absolute expiry, zero relative expiry
            // and no-cache header together stop clients and proxies from reusing an earlier reply.
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            // The body is read once here and reused by every POST route. This read and its log
            // line sit before the try block, so an exception from them is not handled by the catch
            // below.
            string postStr = CommonFunction.Get_POST_Str(context);
            string logStr = "\r\n:--->context<-uri:" + postStr + "--time:" + DateTime.Now + "----------------------------------------------------------------------------";
            writedatalog(logStr);

            try
            {
                writedatalog("\r\n:--->start<-uri:" + context.Request.Url + "--time:" + DateTime.Now + "----------------------------------------------------------------------------" + "");
                
                // xMsg starts with errCode 0, an empty errMessage and a result of "". A POST whose
                // service matches no case is therefore answered with these defaults, which look
                // like a success.
                ErrMsg xMsg = new ErrMsg();
                // A GET needs no parameters. It only runs the CRM test send and reports either
                // "ok" or the message that the send returned.
                if (context.Request.HttpMethod == "GET" )
	            {
                    String replyContent = string.Empty;
                    string strOpenID = string.Empty;
                    string strMsg = string.Empty;
                    //返还信息
                    bool bLog = WeChatProc.WeChatSendMassage.SendMessageFromCRMtest( ref strMsg);
                    if( !bLog )
                    {
                         replyContent = strMsg;
                    }
                    if (!bLog)
                    {
                        replyContent = strMsg;

                        xMsg.errMessage = replyContent;
                        xMsg.errCode = 1000;
                    }
                    else
                    {
                        xMsg.result = "ok";
                    }
	            }
                else if (context.Request.HttpMethod == "POST")
                {
                    String replyContent = string.Empty;
                    string strOpenID = string.Empty;

                    // Request["service"] searches the query string, form fields, cookies and
                    // server variables, so the route name can come from the URL while the
                    // operation's data comes from the JSON body. The switch compares
                    // case-sensitively, and a null value falls to default.
                    string strcmd = context.Request["service"];
                    switch (strcmd)
                    {
                        case "addCard":
                            {
                                WeChatProc.WeChatMsg.WeiXinJSSDKAddCardConfig addCardConfig = new WeChatProc.WeChatMsg.WeiXinJSSDKAddCardConfig();
                                // On success GetAddCard fills addCardConfig, and that whole object
                                // becomes result. On failure, the error text arrives through
                                // result, not replyContent, and becomes errMessage.
                                if (WeChatProc.WeChatMsg.WeChatAddCard.GetAddCard(ref result,ref replyContent, ref addCardConfig))
                                {
                                    xMsg.errCode = 0;
                                    xMsg.errMessage = "";
                                    xMsg.result = addCardConfig;
                                }
                                else
                                {
                                    xMsg.errCode = 1000;
                                    xMsg.errMessage = result;
                                }
                            };
                            break;
                        case "getCode":
                            {
                                WeChatProc.Wechatencryptcode wechatencryptcode = new WeChatProc.Wechatencryptcode();
                                WeChatProc.Wechatcode wechatcode = new WeChatProc.Wechatcode();
                                string strmsg = string.Empty;
                                string strResJson = string.Empty;
                                // The body must parse as Wechatencryptcode; malformed JSON throws
                                // and ends in the catch with a 500 status. On success only
                                // wechatcode.code is returned, not the whole object.
                                wechatencryptcode = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.Wechatencryptcode>(postStr);
                                //获取code 

                                if (WeChatProc.WeChatActivate.GetCode(ref strmsg, ref wechatcode, wechatencryptcode))
                                {
                                    xMsg.result = wechatcode.code;
                                }
                                else
                                {
                                    replyContent = strmsg;

                                    xMsg.errMessage = replyContent;
                                    xMsg.errCode = 1000;
                                }
                            };
                            break;
                        case "geturl":
                            {
                                WeChatProc.Wechatgeturl wechatgeturl = new WeChatProc.Wechatgeturl();
                                WeChatProc.Wechaturl wechaturl = new WeChatProc.Wechaturl();
                                string strmsg = string.Empty;
                                string strResJson = string.Empty;
                                // This follows the getCode pattern: the body is the Wechatgeturl
                                // input, and only the url field of the filled Wechaturl goes back
                                // as result.
                                wechatgeturl = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.Wechatgeturl>(postStr);
                                //获取URL 

                                if (WeChatProc.WeChatActivate.GetUrl(ref strmsg, ref wechaturl, wechatgeturl))
                                {
                                    xMsg.result = wechaturl.url;
                                }
                                else
                                {
                                    replyContent = strmsg;

                                    xMsg.errMessage = replyContent;
                                    xMsg.errCode = 1000;
                                }
                            };
                            break;
                        case "getInfo":
                            {
                                WeChatProc.Wechatinfo wechatinfo = new WeChatProc.Wechatinfo();
                                string result1 = string.Empty;
                                string strmsg = string.Empty;
                                // GetInfo hands back a plain string through result1, and that
                                // string is returned unchanged as result.
                                wechatinfo = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.Wechatinfo>(postStr);
                                //获取信息 
                                if (WeChatProc.WeChatActivate.GetInfo(ref strmsg, ref result1, wechatinfo))
                                {
                                    xMsg.result = result1;
                                }
                                else
                                {
                                    replyContent = strmsg;

                                    xMsg.errMessage = replyContent;
                                    xMsg.errCode = 1000;
                                }
                            };
                            break;
                        case "unActivateCard":
                            {
                                WeChatProc.WechatUnActivateCode wechatUnActivateCode = new WeChatProc.WechatUnActivateCode();
                                string strmsg = string.Empty;

                                CrmBaseClass.CrmAppInterface tmpcrmAppInterface = new CrmBaseClass.CrmAppInterface();
                                // The body is parsed as both CrmBaseClass.CrmAppInterface and
                                // WechatUnActivateCode. unActivateCode receives the
                                // WechatUnActivateCode and reports success as a bool, with any
                                // failure reason in strmsg.
                                tmpcrmAppInterface = Newtonsoft.Json.JsonConvert.DeserializeObject<CrmBaseClass.CrmAppInterface>(postStr);

                                wechatUnActivateCode = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.WechatUnActivateCode>(postStr);

                                if (WeChatProc.WeChatActivate.unActivateCode(ref strmsg, wechatUnActivateCode))
                                {
                                    xMsg.result = "ok";
                                }
                                else
                                {
                                    replyContent = strmsg;
                                    xMsg.errMessage = replyContent;
                                    xMsg.errCode = 1000;
                                }
                            };
                            break;
                        case "ActivateCard":
                            {
                                WeChatProc.WechatActivateCode wechatActivateCode = new WeChatProc.WechatActivateCode();
                                string strmsg = string.Empty;

                                // The whole body is parsed as WechatActivateCode. Success is
                                // answered with "ok"; failure gets errCode 1000 and the returned
                                // reason.
                                wechatActivateCode = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.WechatActivateCode>(postStr);
                                
                                if (WeChatProc.WeChatActivate.ActivateCode(ref strmsg, wechatActivateCode))
                                {
                                    xMsg.result = "ok";
                                }
                                else
                                {
                                    replyContent = strmsg;
                                    xMsg.errMessage = replyContent;
                                    xMsg.errCode = 1000;
                                }
                            };
                            break;
                        case "getuserInfo":
                            {
                                WeChatProc.Wechatgetuserinfo wechatgetuserinfo = new WeChatProc.Wechatgetuserinfo();
                                WeChatProc.Wechatappgetuserinfo wechatuserinfo = new WeChatProc.Wechatappgetuserinfo();
                                string strMsg = string.Empty;

                                // On success the full Wechatappgetuserinfo object is placed in
                                // result, so its public members appear nested inside the JSON
                                // reply.
                                wechatgetuserinfo = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.Wechatgetuserinfo>(postStr);

                                if (WeChatProc.WeChatActivate.GetuserInfo(ref strMsg, ref wechatuserinfo, wechatgetuserinfo))
                                {
                                    xMsg.result = wechatuserinfo;
                                }
                                else
                                {
                                    replyContent = strMsg;
                                    xMsg.errMessage = strMsg;
                                    xMsg.errCode = 1000;
                                }
                            };
                            break;
                        case "SendWXMESSAGE":
                            {
                                WeChatProc.SendSellMessageFromCRM crmsendMessage = new WeChatProc.SendSellMessageFromCRM();
                                string strMsg = string.Empty;
                                crmsendMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.SendSellMessageFromCRM>(postStr);

                                // SendMessageFromCRM receives the parsed SendSellMessageFromCRM. A
                                // false return puts its message in errMessage with code 1000, and
                                // a true return gives "ok".
                                bool bLog = WeChatProc.WeChatSendMassage.SendMessageFromCRM(ref strMsg,crmsendMessage);
                                if (!bLog)
                                {
                                    replyContent = strMsg;
                                }
                                if (!bLog)
                                {
                                    replyContent = strMsg;

                                    xMsg.errMessage = replyContent;
                                    xMsg.errCode = 1000;
                                }
                                else
                                {
                                    xMsg.result = "ok";
                                }
                            };
                            break;
                        case "SendWXMESSAGETest":
                            {
                                WeChatProc.SendSellMessageFromCRM crmsendMessage = new WeChatProc.SendSellMessageFromCRM();
                                string strMsg = string.Empty;
                                crmsendMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.SendSellMessageFromCRM>(postStr);

                                // This route parses the body the same way as SendWXMESSAGE. The
                                // test send, however, takes only the message argument, just as on
                                // the GET path.
                                bool bLog = WeChatProc.WeChatSendMassage.SendMessageFromCRMtest(ref strMsg);
                                if (!bLog)
                                {
                                    replyContent = strMsg;
                                }
                                if (!bLog)
                                {
                                    replyContent = strMsg;

                                    xMsg.errMessage = replyContent;
                                    xMsg.errCode = 1000;
                                }
                                else
                                {
                                    xMsg.result = "ok";
                                }
                            };
                            break;
                        default:
                            break;
                    }
                }
                // The same xMsg is serialized twice, once for the reply and once for the closing
                // log entry, so the logged content matches what was sent.
                context.Response.Write(JsonConvert.SerializeObject(xMsg));// 返回结果
                writedatalog("\r\n:--->end<-content:" + JsonConvert.SerializeObject(xMsg) + "--time:--" + DateTime.Now + "----------------------------------------------------------------------------" + "\r\n");
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, not the stack trace, and the reply status becomes
                // 500.
                writeerrorlog("\r\n:errer：" + ex.Message);
                context.Response.Status = "500 INTERNAL SERVER ERROR";
            }

        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler for each request instead of pooling
        /// this one.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Reply envelope for this handler. errCode 0 means success and 1000 means the called
        /// operation failed. result is typed object so it can hold a string, "ok", or a filled
        /// WeChatProc object, and Json.NET writes these public fields out by name.
        /// </summary>
        public class ErrMsg
        {
            public int errCode;
            public string errMessage = string.Empty;
            public object result = string.Empty;
        }
    }

}
