/*
 * Handles card activation calls as JSON. A POST is routed by the "func" request value to code
 * lookup, info lookup, card activation or card deactivation in WeChatProc.WeChatActivate, and the
 * outcome is serialized from one ErrMsg. For getCode and getInfo, the body is a
 * CrmBaseClass.CrmAppInterface wrapper whose data member holds the real input; that member is
 * turned back into text and parsed a second time. ActivateCard and unActivateCard parse the whole
 * body directly as their input. Each body and reply is appended to the daily data log, and an
 * exception is written to the error log and yields a 500 status.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using WeChatProc;
using CrmBaseClass = WeChatProc.CrmBaseClass;
using BravaLia.Pub;
using Newtonsoft.Json;


namespace WeChatWeb
{
    /// <summary>
    /// WeChatCardActivate 的摘要说明
    /// </summary>
    public class WeChatCardActivate : IHttpHandler
    {
        //数据日志路径
        public void writedatalog(string sb)
        {
            DateTime timestart = DateTime.Now;

            // Log files live under the "log.release" setting. A writer is created under the
            // "datalog" name and closed again on every call.
            string _DateDir = System.Configuration.ConfigurationManager.AppSettings["log.release"];
            DailyLogFileWriter dlfw = new DailyLogFileWriter(_DateDir, "datalog");
            dlfw.Write(timestart.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            dlfw.Close();
        }

        //错误日志路径
        public void writeerrorlog(string sb)
        {
            DateTime timestart = DateTime.Now;

            // Error entries go through a separate "errorlog" writer in the same directory, dated
            // the same way.
            string _DateDir = System.Configuration.ConfigurationManager.AppSettings["log.release"];
            DailyLogFileWriter dlfw = new DailyLogFileWriter(_DateDir, "errorlog");
            dlfw.Write(timestart.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            dlfw.Close();
        }

        /// <summary>
        /// Here result is a string, so every route returns text: the code, the info string or "ok".
        /// errCode 1000 marks a failed operation.
        /// </summary>
        public class ErrMsg
        {
            public int errCode;
            public string errMessage = string.Empty;
            public string result = string.Empty;

        }

        public void ProcessRequest(HttpContext context)
        {

            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            // The body is read and logged before the try block, so every request, including one
            // that fails later, leaves its raw JSON in the data log.
            string sJsonStr = CommonFunction.Get_POST_Str(context);
            String strLog = "\r\n:--->context<-uri:" + sJsonStr + "--time:" + DateTime.Now + "----------------------------------------------------------------------------";
            writedatalog(strLog);

            // Because of these defaults, a GET or an unknown func value produces errCode 0 with an
            // empty message and an empty result.
            ErrMsg xMsg = new ErrMsg();

            try
            {
                writedatalog("\r\n:--->start<-uri:" + context.Request.Url + "--time:" + DateTime.Now + "----------------------------------------------------------------------------" + "");

                if (context.Request.HttpMethod == "GET" )
                {
                   
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    String replyContent = string.Empty;
                    string strOpenID = string.Empty;

                    // The route key here is "func", not "service". It is matched case-sensitively,
                    // and a missing value falls to default.
                    string stractivateCode = context.Request["func"];

                    switch (stractivateCode)
                    {
                        case "getCode":
                            {
                                WeChatProc.Wechatencryptcode wechatencryptcode = new WeChatProc.Wechatencryptcode();
                                WeChatProc.Wechatcode wechatcode = new WeChatProc.Wechatcode();
                                CrmBaseClass.CrmAppInterface crmAppInterface = new CrmBaseClass.CrmAppInterface();
                                string strmsg = string.Empty;
                                // The parse happens in two stages: the wrapper is read first, then
                                // data.ToString() supplies the text parsed as Wechatencryptcode. A
                                // null data value makes that call throw, and the catch answers
                                // with a 500.
                                crmAppInterface = JsonConvert.DeserializeObject<CrmBaseClass.CrmAppInterface>(sJsonStr);
                                wechatencryptcode = JsonConvert.DeserializeObject<WeChatProc.Wechatencryptcode>(crmAppInterface.data.ToString());
                                //获取code 

                                if (WeChatProc.WeChatActivate.GetCode(ref strmsg, ref wechatcode, wechatencryptcode))
                                {
                                    // Only the code string is returned. On failure, strmsg becomes
                                    // errMessage and errCode is set to 1000.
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
                        case "getInfo":
                            {
                                WeChatProc.Wechatinfo wechatinfo = new WeChatProc.Wechatinfo();
                                string endinfo = string.Empty;
                                string strmsg = string.Empty;

                                CrmBaseClass.CrmAppInterface crmAppInterface = new CrmBaseClass.CrmAppInterface();
                                crmAppInterface = JsonConvert.DeserializeObject<CrmBaseClass.CrmAppInterface>(sJsonStr);
                                // This is the same two-stage parse as getCode, this time into
                                // Wechatinfo. GetInfo returns its text through endinfo, which
                                // becomes result.
                                wechatinfo = JsonConvert.DeserializeObject<WeChatProc.Wechatinfo>(crmAppInterface.data.ToString());

                                if (WeChatProc.WeChatActivate.GetInfo(ref strmsg, ref endinfo, wechatinfo))
                                {
                                    xMsg.result = endinfo;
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

                                CrmBaseClass.CrmAppInterface crmAppInterface = new CrmBaseClass.CrmAppInterface();
                                crmAppInterface = JsonConvert.DeserializeObject<CrmBaseClass.CrmAppInterface>(sJsonStr);
                                // Here the whole body, not the data member, is parsed as
                                // WechatActivateCode. This route therefore expects the activation
                                // fields at the top level of the JSON.
                                wechatActivateCode = JsonConvert.DeserializeObject<WeChatProc.WechatActivateCode>(sJsonStr);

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
                        case "unActivateCard":
                            {
                                WeChatProc.WechatUnActivateCode wechatUnActivateCode = new WeChatProc.WechatUnActivateCode();
                                string strmsg = string.Empty;

                                CrmBaseClass.CrmAppInterface crmAppInterface = new CrmBaseClass.CrmAppInterface();
                                crmAppInterface = JsonConvert.DeserializeObject<CrmBaseClass.CrmAppInterface>(sJsonStr);

                                // As with ActivateCard, the deactivation input is read from the
                                // top level of the body. Success is answered with "ok".
                                wechatUnActivateCode = JsonConvert.DeserializeObject<WeChatProc.WechatUnActivateCode>(sJsonStr);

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

                        default:
                            break;
                    }

                }

                // The reply is written inside the try block, so it is sent only after routing
                // completes. The end log entry repeats the same serialized envelope.
                context.Response.Write(JsonConvert.SerializeObject(xMsg));// 返回结果
                writedatalog("\r\n:--->end<-content:" + JsonConvert.SerializeObject(xMsg) + "--time:--" + DateTime.Now + "----------------------------------------------------------------------------" + "\r\n");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged before the status is set to 500.
                writeerrorlog("\r\n:errer：" + ex.Message);
                context.Response.Status = "500 INTERNAL SERVER ERROR";
            }

        }

        /// <summary>
        /// Returning false gives each request a fresh handler instance.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

    }
}
