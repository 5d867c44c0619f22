/*
 * JSON endpoint that dispatches on the "func" request value: GET runs an order lookup or a refund,
 * and POST deserializes the request body and asks WeChatPayProc to build a unified order. Every
 * branch fills one ErrMsg envelope, and ProcessRequest serializes it once at the end as the
 * response. Each request is bracketed by start and end lines in a daily data log, and exceptions
 * go to an error log. The raw body is read up front, before the HTTP method is checked.
 */
using System;
using System.Web;
using System.IO;
namespace WeChatWeb.WeChatPromotion
{
    /// <summary>
    /// WeChatGIftCardPaymentIF 的摘要说明
    /// </summary>
    public class WeChatGIftCardPaymentIF : IHttpHandler
    {

        /// <summary>
        /// Response envelope serialized as the whole JSON body: errCode 0 means success and 1000
        /// means failure, result carries the payload, and errMessage the reason. Because errCode is
        /// an int, it defaults to 0 until a branch sets it.
        /// </summary>
        public class ErrMsg
        {
            public int errCode;
            public object result;
            public string errMessage = string.Empty;
        }
        public void writedatalog(string sb)
        {
            DateTime dtNow = DateTime.Now;
            // A new writer is built on every call and closed right after, so no writer is shared
            // between requests. The folder comes from the log.release app setting, and the file
            // name is "datalog".
            BravaLia.Pub.DailyLogFileWriter _LogWriter = new BravaLia.Pub.DailyLogFileWriter(System.Configuration.ConfigurationManager.AppSettings["log.release"], "datalog");
            // The first argument is today's date as yyyy-MM-dd, and a null message is passed as an
            // empty string.
            _LogWriter.Write(dtNow.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            _LogWriter.Close();
        }

        public void writeerrorlog(string sb)
        {
            DateTime dtNow = DateTime.Now;
            // Same pattern as writedatalog, but it writes under the name "errorlog".
            BravaLia.Pub.DailyLogFileWriter _LogWriter = new BravaLia.Pub.DailyLogFileWriter(System.Configuration.ConfigurationManager.AppSettings["log.release"], "errorlog");
            _LogWriter.Write(dtNow.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            _LogWriter.Close();
        }
        public void ProcessRequest(HttpContext context)
        {
            // Marks the output as UTF-8 JSON, then disables caching three ways: the response
            // expires yesterday, Expires is 0, and Cache-Control is no-cache. Clients therefore
            // always refetch payment results.
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;// 有缓冲流形式拷贝数据流
            context.Response.ExpiresAbsolute = System.DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";

            // The body is read once here and used only by the POST branches, which deserialize it.
            string body = WeChatProc.CommonFunction.Get_POST_Str(context);
            ErrMsg ret = new ErrMsg();
            try
            {
                this.writedatalog("\r\n:--->start<-uri:" + context.Request.Url + "--time:" + DateTime.Now + "----------------------------------------------------------------------------");
                string errMsg = string.Empty;
                string userId = string.Empty;
                string user = string.Empty;
                // Both user and userId are optional. When they are absent or empty, they stay
                // string.Empty and are passed on that way to the pay calls.
                if (context.Request["user"] != "" && context.Request["user"] != null)
                {
                    user = context.Request["user"].ToString();
                }
                if (context.Request["userId"] != "" && context.Request["userId"] != null)
                {
                    userId = context.Request["userId"].ToString();
                }
                bool result;
                if (context.Request.HttpMethod == "GET")
                {
                    Get_POST_Str(context);

                    // The branch starts as a failure. If the required parameters are missing, no
                    // call is made, so the result is errCode 1000 with an empty errMessage,
                    // because errMsg is still string.Empty.
                    result = false;
                    try
                    {
                        string func = context.Request["func"];
                        switch (func)
                        {
                            case "chackBrand":
                                {
                                    WeChatProc.WeChatMsg.ChackOrder order = new WeChatProc.WeChatMsg.ChackOrder();
                                    string code = string.Empty;
                                    if (context.Request["code"] != "" && context.Request["code"] != null)
                                    {
                                        code = context.Request["code"].ToString();
                                        // Runcxdd2 is called with null as its third argument and
                                        // the code. On success, its out order becomes the result
                                        // payload.
                                        result = WeChatProc.WeChatMsg.WeChatPayProc.Runcxdd2(out errMsg, out order, null, code);
                                    }
                                    if (result)
                                    {
                                        ret.errCode = 0;
                                        ret.errMessage = "";
                                        ret.result = order;
                                    }
                                    else
                                    {
                                        ret.errCode = 1000;
                                        ret.errMessage = errMsg;
                                        ret.result = "";
                                    }
                                    break;
                                }
                            case "backMoney":
                                {
                                    string code = string.Empty;
                                    string money = string.Empty;
                                    // Both code and money must be present. If either is missing,
                                    // BackMoney is skipped and the branch falls through to the
                                    // failure case.
                                    if (context.Request["code"] != "" && context.Request["code"] != null && context.Request["money"] != "" && context.Request["money"] != null)
                                    {
                                        code = context.Request["code"].ToString();
                                        money = context.Request["money"].ToString();
                                        result = WeChatProc.WeChatMsg.WeChatPayProc.BackMoney(out errMsg, code, user, userId, money);
                                    }
                                    if (result)
                                    {
                                        ret.errCode = 0;
                                        ret.errMessage = "";
                                        // On success, result carries a fixed text message instead
                                        // of data.
                                        ret.result = "退款退券成功！您的退款将于1-15个工作日退还到您的账户！";
                                    }
                                    else
                                    {
                                        ret.errCode = 1000;
                                        ret.errMessage = errMsg;
                                        ret.result = "";
                                    }
                                    break;
                                }
                            default:
                                // For an unknown or missing func, only the HTTP status changes.
                                // Because ret is untouched, the JSON still serializes errCode 0, a
                                // null result and an empty message.
                                context.Response.Status = "500 INTERNAL SERVER ERROR";
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception text is written only to the log. The client gets errCode
                        // 1000 and a generic message, and result is left as it was.
                        ret.errCode = 1000;
                        this.writeerrorlog("\r\n:errer：" + ex.Message);
                        errMsg = "微信处理错误！";
                        ret.errMessage = errMsg;
                    }
                }
                // GET and POST are checked with separate ifs, so any other method skips both and
                // returns the default envelope: errCode 0 and a null result.
                if (context.Request.HttpMethod == "POST")
                {
                    string text = string.Empty;
                    try
                    {
                        string func = context.Request["func"];
                        int goumaitype;
                        switch (func)
                        {
                            case "setPayUnifiedorder":
                                {
                                    // A missing goumaitype converts to 0. A non-numeric value
                                    // throws, and the catch below reports that as errCode 1000.
                                    goumaitype = Convert.ToInt16(context.Request["goumaitype"]);
                                    WeChatProc.WeChatMsg.Unifiedorder unifiedorder = new WeChatProc.WeChatMsg.Unifiedorder();
                                    WeChatProc.WeChatMsg.PayUnifiedorderGiftCard payUnifiedorderGiftCard = new WeChatProc.WeChatMsg.PayUnifiedorderGiftCard();
                                    // The body maps onto PayUnifiedorderGiftCard. An empty body
                                    // deserializes to null, so reading billId below throws and
                                    // ends in the catch.
                                    payUnifiedorderGiftCard = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.WeChatMsg.PayUnifiedorderGiftCard>(body);

                                    // The gift card fields are passed one by one along with
                                    // goumaitype. The unifiedorder from the out parameter is
                                    // returned as the result even on failure, next to errMsg.
                                    if (WeChatProc.WeChatMsg.WeChatPayProc.GetPayUnifiedorderGiftCard(out errMsg, out text, out unifiedorder, user, userId, payUnifiedorderGiftCard.billId, payUnifiedorderGiftCard.totalMoney, payUnifiedorderGiftCard.payAmount, payUnifiedorderGiftCard.quantity, payUnifiedorderGiftCard.faceAmount, payUnifiedorderGiftCard.cardImgId, payUnifiedorderGiftCard.cardType, goumaitype))
                                    {
                                        ret.errCode = 0;
                                        ret.errMessage = "";
                                        ret.result = unifiedorder;
                                    }
                                    else
                                    {
                                        ret.errCode = 1000;
                                        ret.errMessage = errMsg;
                                        ret.result = unifiedorder;
                                    }
                                    break;
                                }
                            case "setBMQPayUnifiedorder":
                                {
                                    WeChatProc.WeChatMsg.Unifiedorder unifiedorder = new WeChatProc.WeChatMsg.Unifiedorder();
                                    WeChatProc.WeChatMsg.PayUnifiedorder payUnifiedorder = new WeChatProc.WeChatMsg.PayUnifiedorder();
                                    // This branch passes the whole deserialized PayUnifiedorder
                                    // object instead of individual fields, and it ignores
                                    // goumaitype.
                                    payUnifiedorder = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.WeChatMsg.PayUnifiedorder>(body);
                                    if (WeChatProc.WeChatMsg.WeChatPayProc.GetPayUnifiedorderCode(out errMsg, out text, out unifiedorder, user, userId, payUnifiedorder))
                                    {
                                        ret.errCode = 0;
                                        ret.errMessage = "";
                                        ret.result = unifiedorder;
                                    }
                                    else
                                    {
                                        ret.errCode = 1000;
                                        ret.errMessage = errMsg;
                                        ret.result = unifiedorder;
                                    }
                                    break;
                                }
                            default:
                                context.Response.Status = "500 INTERNAL SERVER ERROR";
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        ret.errCode = 1000;
                        // text holds the exception message only so it can be logged.
                        text = ex.Message;
                        this.writeerrorlog("\r\n:errer：" + text);
                        errMsg = "微信处理错误！";
                        ret.errMessage = errMsg;
                    }
                }

                // The envelope is serialized twice: once for the response, and once for the end
                // line of the data log.
                context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(ret));
                this.writedatalog("\r\n:--->end<-content:" + Newtonsoft.Json.JsonConvert.SerializeObject(ret) + "--time:--" + DateTime.Now + "----------------------------------------------------------------------------\r\n");
            }
            catch (Exception ex)
            {
                // If an exception escapes the inner catches, nothing has been written yet, so the
                // client gets a 500 status with no JSON body.
                this.writeerrorlog("\r\n:errer：" + ex.Message);
                context.Response.Status = "500 INTERNAL SERVER ERROR";
            }
        }

        /// <summary>
        /// Reads exactly ContentLength bytes from the request stream into one buffer, then decodes
        /// it as UTF-8.
        /// </summary>
        private string Get_POST_Str(HttpContext context)
        {
            Stream inputStream = context.Request.InputStream;
            int contentLength = context.Request.ContentLength;
            byte[] buffer = new byte[contentLength];
            int szbyte;
            // A single Read may return fewer bytes than asked for, so the loop advances offset
            // until the buffer is full. For example, with a length of 10, reads of 6 and then 4
            // end at offset 10. A read of 0 means the stream ended early, and the unfilled bytes
            // stay zero.
            for (int offset = 0; offset < contentLength; offset += szbyte)
            {
                szbyte = inputStream.Read(buffer, offset, contentLength - offset);
                if (szbyte == 0)
                {
                    break;
                }
            }
            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// False makes ASP.NET create a new handler for each request.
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
