/*
 * Serves JSON calls for coupon purchase payments, chosen by the func request value and the HTTP
 * method. GET handles chackBrand, which looks up an order by code through WeChatPayProc.Runcxdd,
 * and backMoney, which asks WeChatPayProc.BackMoney to refund an amount. POST handles
 * setPayUnifiedorder and setBMQPayUnifiedorder, which deserialize the request body into a
 * PayUnifiedorder and pass it to WeChatPayProc. Every outcome goes into one ErrMsg that is
 * serialized as the response. The start and end of each request go to a data log, and exceptions
 * go to an error log.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Text;
using System.Web;
using System.IO;
using WeChatProc;
using WeChatMsg = WeChatProc.WeChatMsg;
using Newtonsoft.Json.Linq;
using BravaLia.Pub;


namespace WeChatWeb.WeChatPromotion
{
    /// <summary>
    /// IsReusable is false, so each request gets its own instance and the methods share no state
    /// across calls.
    /// </summary>
    public class WeChatBuyCouponsIF1 : IHttpHandler
    {
        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="sb"></param>
        public void writedatalog(string sb)
        {
            var time = DateTime.Now;
            // A writer is opened and closed on every call, using the log.release setting and the
            // datalog category; a null message is written as an empty string.
            DailyLogFileWriter log_datalog = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.release"],
                                                    "datalog");
            log_datalog.Write(time.ToString("yyyy-MM-dd"), sb ?? "");
            log_datalog.Close();


        }

        /// <summary>
        /// 保存错误日志文件
        /// </summary>
        /// <param name="sb"></param>
        public void writeerrorlog(string sb)
        {
            var time = DateTime.Now;
            // Same pattern as writedatalog but under the errorlog category; every catch block in
            // ProcessRequest ends up here.
            DailyLogFileWriter log_errorlog = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.release"],
                                                    "errorlog");
            log_errorlog.Write(time.ToString("yyyy-MM-dd"), sb ?? "");
            log_errorlog.Close();

        }

        public void ProcessRequest(HttpContext context)
        {
            // A past absolute expiry, zero Expires and no-cache together keep clients and proxies
            // from reusing an earlier JSON answer.
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";
            // CommParm is the body the POST branches deserialize; it is read outside the try, so a
            // failure while reading is not logged by this handler.
            string CommParm = CommonFunction.Get_POST_Str(context);
            // errCode starts at 0, so a path that never sets it, such as an unknown func, answers
            // with errCode 0 and a null result.
            var ret = new ErrMsg();
            try
            {
                writedatalog("\r\n:--->start<-" +
                    "uri:" + context.Request.Url +
                    "--time:" + DateTime.Now +
                    "----------------------------------------------------------------------------"
                    );
                string errMsg = string.Empty;
                string WX_U_ACC = string.Empty;
                // user and userId are optional; when missing or empty they stay empty strings and
                // are passed on that way to the payment calls.
                if(context.Request["user"] != "" && context.Request["user"] != null)
                {
                    WX_U_ACC = context.Request["user"].ToString();
                }
                string userid = string.Empty;
                if (context.Request["userId"] != "" && context.Request["userId"] != null)
                {
                    userid = context.Request["userId"].ToString();
                }
                if (context.Request.HttpMethod == "GET")
                {
                    string replyText = string.Empty;
                    bool blRet = false;

                    string CommParm2 = Get_POST_Str(context);
                    blRet = false;
                    try
                    {
                        // blRet becomes true only through a successful payment call, so a missing
                        // code or money value falls into the failure branch with errCode 1000 and
                        // an empty errMessage.
                        switch (context.Request["func"])
                        {

                            case "chackBrand":
                                WeChatProc.WeChatMsg.ChackOrder order = new WeChatMsg.ChackOrder();
                                string orderCode = string.Empty;
                                if (context.Request["code"] != "" && context.Request["code"] != null)
                                {
                                    orderCode = context.Request["code"].ToString();
                                     // Runcxdd fills errMsg and order, and order is returned to
                                     // the client only when the call reports success.
                                     blRet = WeChatProc.WeChatMsg.WeChatPayProc.Runcxdd(out errMsg, out order, null, orderCode);
                                }
                               
                                if (blRet)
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
                            case "backMoney":
                                WeChatProc.WeChatMsg.ChackOrder order2 = new WeChatMsg.ChackOrder();
                                string orderCode2 = string.Empty;
                                string money = string.Empty;//产生退款的金额
                                // Both code and money must be present and non-empty; money is
                                // passed on as text without being parsed here.
                                if (context.Request["code"] != "" && context.Request["code"] != null && context.Request["money"] != "" && context.Request["money"] != null)
                                {
                                    orderCode2 = context.Request["code"].ToString();
                                    money = context.Request["money"].ToString();
                                    blRet = WeChatProc.WeChatMsg.WeChatPayProc.BackMoney(out errMsg, orderCode2, WX_U_ACC, userid, money);
                                }

                                if (blRet)
                                {
                                    ret.errCode = 0;
                                    ret.errMessage = "";
                                    ret.result = "退款退券成功！您的退款将于1-15个工作日退还到您的账户！";
                                }
                                else
                                {
                                    ret.errCode = 1000;
                                    ret.errMessage = errMsg;
                                    ret.result = "";
                                }
                                break;
             
                            default:
                                // An unrecognized func sets the status line to 500, but execution
                                // continues and the serialized ret is still written below.
                                context.Response.Status = "500 INTERNAL SERVER ERROR";
                                break;
                        }

                    }
                    catch (Exception ex)
                    {
                        // The exception message goes only to the error log; the client sees a
                        // fixed generic text, and ret.result keeps whatever was set before the
                        // throw.
                        ret.errCode = 1000;
                        string msg = ex.Message;
                        writeerrorlog("\r\n:errer：" + msg);
                        errMsg = "微信处理错误！";
                        ret.errMessage = errMsg;
                    }
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    string replyText = string.Empty;
                    string CommParm2 = string.Empty;
                    try
                    {

                        switch (context.Request["func"])
                        {
                            case "setPayUnifiedorder":
                                WeChatProc.WeChatMsg.Unifiedorder order = new WeChatMsg.Unifiedorder();
                                WeChatProc.WeChatMsg.PayUnifiedorder orderdata = new WeChatMsg.PayUnifiedorder();
                                // For an empty body Json.NET yields null, so reading
                                // orderdata.couponId throws and the catch below turns that into
                                // errCode 1000.
                                orderdata = JsonConvert.DeserializeObject<WeChatProc.WeChatMsg.PayUnifiedorder>(CommParm);
                                bool blRet = WeChatProc.WeChatMsg.WeChatPayProc.GetPayUnifiedorder(out errMsg, out replyText, out order, WX_U_ACC, userid, orderdata.couponId, orderdata.billId,orderdata.storeId, orderdata.couponNumber, orderdata.totalMoney, orderdata.couponMoney,orderdata.validDate.Date);
                                if (blRet)
                                {
                                    ret.errCode = 0;
                                    ret.errMessage = "";
                                    ret.result = order;
                                }
                                else
                                {
                                    ret.errCode = 1000;
                                    ret.errMessage = errMsg;
                                    // On failure the order object filled by the call is still
                                    // returned alongside the error message, unlike the GET
                                    // branches.
                                    ret.result = order;
                                }
                                break;
                            case "setBMQPayUnifiedorder":
                                WeChatProc.WeChatMsg.Unifiedorder order1 = new WeChatMsg.Unifiedorder();
                                WeChatProc.WeChatMsg.PayUnifiedorder orderdata1 = new WeChatMsg.PayUnifiedorder();
                                orderdata1 = JsonConvert.DeserializeObject<WeChatProc.WeChatMsg.PayUnifiedorder>(CommParm);
                                // This variant hands the whole deserialized request to
                                // GetPayUnifiedorderCode instead of unpacking its fields.
                                if (WeChatProc.WeChatMsg.WeChatPayProc.GetPayUnifiedorderCode(out errMsg, out replyText, out order1, WX_U_ACC, userid, orderdata1))
                                {

                                    ret.errCode = 0;
                                    ret.errMessage = "";
                                    ret.result = order1;
                                }
                                else
                                {
                                    ret.errCode = 1000;
                                    ret.errMessage = errMsg;
                                    ret.result = order1;
                                }
                                break;
                            default:
                                context.Response.Status = "500 INTERNAL SERVER ERROR";
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        ret.errCode = 1000;
                        string msg = ex.Message;
                        writeerrorlog("\r\n:errer：" + msg);
                        errMsg = "微信处理错误！";
                        ret.errMessage = errMsg;
                    }
                }
                // The same ret is serialized twice, once for the client and once for the
                // end-of-request data log entry.
                context.Response.Write(JsonConvert.SerializeObject(ret));
                writedatalog("\r\n:--->end<-" +
                    "content:" + JsonConvert.SerializeObject(ret) +
                    "--time:--" + DateTime.Now +
                    "----------------------------------------------------------------------------\r\n");
            }
            catch (Exception ex)
            {
                // Only failures outside the inner catches reach here, such as in logging or
                // serialization; if the end log failed, the JSON body has already been written.
                writeerrorlog("\r\n:errer：" + ex.Message);
                context.Response.Status = "500 INTERNAL SERVER ERROR";
            }
        }

        /// <summary>
        /// 接收数据
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private string Get_POST_Str(HttpContext context)
        {
            // Reads up to ContentLength bytes, looping because one Read may return fewer than
            // asked; a zero or negative return ends the loop early. Example: ContentLength 10 with
            // reads of 6 then 4 moves iOffset 0, 6, 10 and stops. If the stream ends early, the
            // unfilled tail stays zero bytes and decodes as '\0' characters; ContentLength 0 gives
            // an empty string.
            Stream s = context.Request.InputStream;
            int count = context.Request.ContentLength;
            Byte[] btBodyBuff = new Byte[count];
            int iOffset = 0;
            //直接读会读不完，循环读取
            while (iOffset < count)
            {
                //请求中body的长度传给context.Request.ContentLength
                int iRecv = s.Read(btBodyBuff, iOffset, count - iOffset);
                if (iRecv <= 0)
                {
                    break;
                }
                iOffset += iRecv;
            }
            return Encoding.UTF8.GetString(btBodyBuff);
        }

        
        /// <summary>
        /// Returning false tells ASP.NET not to pool this handler, so a fresh instance serves each
        /// request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        #region "内部类"
        /// <summary>
        /// Serialized as the whole response body: errCode 0 marks success and 1000 every failure,
        /// result holds the order object or a message, and errMessage holds the error text.
        /// </summary>
        public class ErrMsg
        {
            public int errCode = 0;
            public Object result;//正确处理的返回数据
            public string errMessage = string.Empty;//程序错误信息
        }
        #endregion

    }
}
