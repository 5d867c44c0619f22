/*
 * Serves JSON endpoints for parking payments. A "func" parameter picks the operation: GET handles
 * a plate lookup and a refund, and POST builds unified-order payment parameters from a JSON body.
 * Optional user and userId values are passed to the WeChatPayProc calls. Every outcome is packed
 * into an ErrMsg that is serialized as the response body. Each request is bracketed by start and
 * end entries in a daily data log, and exceptions go to a separate error log.
 */
using System;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WeChatProc.WeChatMsg;

namespace WeChatWeb.WeChatMallIntroduction
{
    public class WeChatParkingPaymentIF : IHttpHandler
    {
       #region Log

        /// <summary>
        /// Appends one entry to the daily "datalog" file under the folder named by the log.release
        /// app setting, keyed by today's date as yyyy-MM-dd. A null text is written as empty. The
        /// writer is opened and closed on every call, so nothing is held between requests.
        /// </summary>
        public void writedatalog(string sb)
        {
            DateTime currentDate = DateTime.Now;
            BravaLia.Pub.DailyLogFileWriter dlf = new BravaLia.Pub.DailyLogFileWriter(System.Configuration.ConfigurationManager.AppSettings["log.release"], "datalog");
            dlf.Write(currentDate.ToString("yyyy-MM-dd"), sb ?? "");
            dlf.Close();
        }

        #region 产生错误日志
        /// <summary>
        /// Same as writedatalog but targets "errorlog"; every catch block in ProcessRequest sends
        /// its exception message here.
        /// </summary>
        public void writeerrorlog(string sb)
        {
            DateTime currentDate = DateTime.Now;
            BravaLia.Pub.DailyLogFileWriter dlf = new BravaLia.Pub.DailyLogFileWriter(System.Configuration.ConfigurationManager.AppSettings["log.release"], "errorlog");
            dlf.Write(currentDate.ToString("yyyy-MM-dd"), sb ?? "");
            dlf.Close();
        }
        #endregion

        #endregion

        #region 动作
        /// <summary>
        /// 动作
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // The response is JSON and is marked as already expired (absolute expiry a day back,
            // Expires 0, no-cache) so clients refetch. Buffering holds output until the request
            // ends, so the outer catch can still set the status.
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";
            // The raw body is read once before any branching; only the POST cases deserialize it.
            string body = WeChatProc.CommonFunction.Get_POST_Str(context);
            ErrMsg result = new ErrMsg();
            try
            {
                writedatalog("\r\n:--->start<-uri:" + context.Request.Url + "" +
                               "--time:" + DateTime.Now + "" +
                               "----------------------------------------------------------------------------");
                string msg = string.Empty;
                string userName = string.Empty;
                // user and userId are optional: a missing or empty value leaves string.Empty,
                // which is passed on unchanged to the refund and order calls.
                if (context.Request["user"] != "" && context.Request["user"] != null)
                {
                    userName = System.Web.HttpContext.Current.Request["user"].ToString();
                }
                string userId = string.Empty;
                if (context.Request["userId"] != "" && context.Request["userId"] != null)
                {
                    userId = System.Web.HttpContext.Current.Request["userId"].ToString();
                }
               

                if (context.Request.HttpMethod == "GET")
                {
                    string code = string.Empty;
                    string funcName = string.Empty;

                    var doStr = Get_POST_Str(context);
                    bool flag = false;
                    try
                    {
                        // An unknown or missing func falls to default, which only sets a 500
                        // status.
                        funcName = context.Request["func"];
                        switch (funcName)
                        {
                            case "chackBrand"://查询车牌接口
                                ChackOrder orderBack = new ChackOrder();
                                string brandCode =string.Empty;
 
                                // Without a code the lookup never runs, flag stays false, and the
                                // reply is errCode 1000 with an empty message.
                                if (context.Request["code"] != "" && context.Request["code"] != null)
                                {
                                    brandCode = context.Request["code"].ToString();
                                    flag = WeChatPayProc.Runcxdd2(out msg, out orderBack, null, brandCode);
                                }

                                if (flag)
                                {
                                    result.errCode = 0;
                                    result.errMessage = "";
                                    // On success the ChackOrder filled by Runcxdd2 becomes result.
                                    // For example, func=chackBrand with code=X and a found order
                                    // gives errCode 0, an empty message and the order.
                                    result.result = orderBack;
                                }
                                else
                                {
                                    result.errCode = 1000;
                                    result.errMessage = msg;
                                    result.result = "";
                                }
                            break;
                            case "backMoney"://退款退券接口
                                string orderCode = string.Empty;
                                string money = string.Empty;

                                // Both code and money must be present and non-empty; money is
                                // forwarded as the raw string, unparsed.
                                if (context.Request["code"] != "" && context.Request["code"] != null && context.Request["money"] != "" && context.Request["money"] != null)
                                {
                                    orderCode = context.Request["code"].ToString();
                                    money = context.Request["money"].ToString();
                                    flag = WeChatPayProc.BackMoney(out msg, orderCode, userName, userId, money);
                                }

                                if (flag)
                                {
                                    result.errCode = 0;
                                    result.errMessage = "";
                                    // Success returns a fixed confirmation text rather than data.
                                    result.result = "退款退券成功！您的退款将于1-15个工作日退还到您的账户！";
                                }
                                else
                                {
                                    result.errCode = 1000;
                                    result.errMessage = msg;
                                    result.result = "";
                                }
                                break;
                            default:
                                context.Response.Status = "500 INTERNAL SERVER ERROR";
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception becomes errCode 1000 with a fixed generic message. The
                        // real message goes only to the error log, and result keeps whatever it
                        // held before the throw.
                        result.errCode = 1000;
                        string error = e.Message;
                        writeerrorlog("\r\n:errer：" + error);
                        msg = "微信处理错误！";
                        result.errMessage = msg;
                    }
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    string error = string.Empty;
                    string funcName = string.Empty;
                    

                    try
                    {
                        funcName = context.Request["func"];
                        switch (funcName)
                        {
                            case "setPayUnifiedorder"://统一下单获取支付参数
                                Unifiedorder unifiedorder = new Unifiedorder();
                                PayUnifiedorder2 payPUO = new PayUnifiedorder2();
                                // The body must be JSON for PayUnifiedorder2, and only its orderNo
                                // and totalMoney are forwarded. If deserialization yields null,
                                // reading payPUO.orderNo throws and the catch below answers
                                // errCode 1000.
                                payPUO = Newtonsoft.Json.JsonConvert.DeserializeObject<PayUnifiedorder2>(body);

                                if (WeChatPayProc.GetPayUnifiedorder2(ref msg, ref error, ref unifiedorder, userName, userId, payPUO.orderNo, payPUO.totalMoney))
                                {
                                    result.errCode = 0;
                                    result.errMessage = "";
                                    result.result = unifiedorder;
                                }
                                else
                                {
                                    result.errCode = 1000;
                                    result.errMessage = msg;
                                    // The failure reply still carries unifiedorder, so callers get
                                    // the object on both outcomes.
                                    result.result = unifiedorder;
                                }
                                break;
                            case "setBMQPayUnifiedorder"://补买券统一下单
                                Unifiedorder unifiedorder2 = new Unifiedorder();
                                PayUnifiedorder payPUO2 = new PayUnifiedorder();
                                payPUO2 = Newtonsoft.Json.JsonConvert.DeserializeObject<PayUnifiedorder>(body);

                                // Unlike setPayUnifiedorder, the whole PayUnifiedorder object is
                                // handed over and results come back through out parameters.
                                if (WeChatPayProc.GetPayUnifiedorderCode(out msg, out error, out unifiedorder2, userName, userId, payPUO2))
                                {
                                    result.errCode = 0;
                                    result.errMessage = "";
                                    result.result = unifiedorder2;
                                }
                                else
                                {
                                    result.errCode = 1000;
                                    result.errMessage = msg;
                                    result.result = unifiedorder2;
                                }
                                break;
                            default:
                                context.Response.Status = "500 INTERNAL SERVER ERROR";
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Same handling as the GET catch; error holds the exception message only
                        // for the log.
                        result.errCode = 1000;
                        error = e.Message;
                        writeerrorlog("\r\n:errer：" + error);
                        msg = "微信处理错误！";
                        result.errMessage = msg;
                    }
                }

                // HTTP methods other than GET and POST skip both branches and serialize the
                // default ErrMsg: errCode 0, empty message, null result.
                context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(result));
                // The result is serialized again so the end-of-request log entry records exactly
                // what was sent.
                writedatalog("\r\n:--->end<-content:" + Newtonsoft.Json.JsonConvert.SerializeObject(result) + "--time:--" + DateTime.Now + "----------------------------------------------------------------------------\r\n");
            }
            catch (Exception e)
            {
                // Failures outside the inner try blocks, such as in logging or serialization,
                // produce only a 500 status and an error log line.
                writeerrorlog("\r\n:errer：" + e.Message);
                context.Response.Status = "500 INTERNAL SERVER ERROR";
            }
        }

        /// <summary>
        /// Reads ContentLength bytes, looping because Stream.Read may return fewer bytes than
        /// requested; a zero-byte read ends the loop. A length of 0 yields an empty string. The
        /// buffer is decoded as UTF-8.
        /// </summary>
        private string Get_POST_Str(HttpContext context)
        {
            System.IO.Stream s = context.Request.InputStream;
            int count = context.Request.ContentLength;
            Byte[] buffer = new Byte[count];
            int index = 0;
            while (index < count)
            {
                int read = s.Read(buffer, index, count - index);
                if (read == 0)
                {
                    break;
                }
                index += read;
            }
            return System.Text.Encoding.UTF8.GetString(buffer);
        }
        #endregion

        #region 信息结构
        /// <summary>
        /// 信息结构
        /// </summary>
        public class ErrMsg
        {
            /// <summary>
            /// Every branch above sets 0 for success and 1000 for failure. result holds the
            /// payload: a ChackOrder, a text, or a Unifiedorder.
            /// </summary>
            public int errCode = 0;
            public string errMessage = string.Empty;
            public object result = null;
        }
        #endregion
        public bool IsReusable
        {
            get
            {
                // False makes ASP.NET create a fresh handler per request; the handler keeps no
                // instance state between calls.
                return false;
            }
        }
    }
}
