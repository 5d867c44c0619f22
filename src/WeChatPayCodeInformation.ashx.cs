/*
 * Takes POSTed XML payment notices, checks them, and forwards each one that passes to an internal
 * JSON interface as a code-coupon purchase. It answers the sender in WeChat's XML reply format.
 * ProcessRequest reads and logs the body, parses it with WxPayData and maps it onto
 * SendWeChatPayMassageData through JSON. It then checks the result codes, app id and sign before
 * calling SendWXPayMassage. That method builds the request with WeChatPayProc.GetPostMsg, posts
 * it, and turns the internal reply into a SUCCESS or FAIL XML string. ProcessRequest writes that
 * string out as UTF-8 and logs the exchange with timings.
 */
namespace WeChatWeb
{
    using BravaLia.Pub;
    using Newtonsoft.Json;
    using System;
    using System.Configuration;
    using System.IO;
    using System.Text;
    using System.Web;
    using System.Xml;
    using WeChatProc;
    using WeChatProc.CrmBaseClass;
    using WeChatProc.WeChatMsg;

    /// <summary>
    /// WeChatPayCodeInformation 的摘要说明
    /// </summary>
    public class WeChatPayCodeInformation : IHttpHandler
    {

        

        #region 写日志
        //写日志
        public void WriteDataLog(string sb)
        {
            // Hands today's date as yyyy-MM-dd and the text, with null turned into an empty
            // string, to a new DailyLogFileWriter rooted at the log.message setting under
            // "Paylog", and closes that writer on every call.
            DateTime dtnow = DateTime.Now;
            DailyLogFileWriter mWriter = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.message"], "Paylog");
            mWriter.Write(dtnow.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            mWriter.Close();
        }

        //写错误日志
        public void WriteErrorLog(string sb)
        {
            DateTime dtnow = DateTime.Now;

            // Same as WriteDataLog, but under the "Payerrorlog" name.
            DailyLogFileWriter mWriter = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.message"], "Payerrorlog");
            mWriter.Write(dtnow.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            mWriter.Close();
        }
        #endregion

        public void ProcessRequest(HttpContext context)
        {
            // A GET gets a fixed text body and nothing else runs: no parsing, no forwarding, no
            // log entry.
            if (context.Request.HttpMethod.Equals("GET"))
            {
                context.Response.Write("响应成功！");
                return;
            }

            // Any method other than GET or POST gets an empty response.
            if (!context.Request.HttpMethod.Equals("POST"))
            {
                return;
            }

            // A POST with a declared length under 20 bytes is dropped with an empty reply and is
            // not logged.
            if (context.Request.ContentLength < 20)
            {
                return;
            }


            // dtBegin and dtFormat below feed the two timings written to the log at the end.
            DateTime dtBegin = DateTime.Now;

            StreamReader str = new StreamReader(context.Request.InputStream);
            string strRec = str.ReadToEnd();

            // The raw body is logged before parsing, so it is kept even if a later step throws.
            WriteDataLog("getXML:" + strRec + "\r\n");

            WxPayAPI.WxPayData notifyData = new WxPayAPI.WxPayData();
            // dtFormat is taken right after parsing, so dtFormat minus dtBegin measures reading
            // plus XML parsing.
            notifyData.FromXml(strRec);
            DateTime dtFormat = DateTime.Now;

            SendWeChatPayMassageData payData = new SendWeChatPayMassageData();
            // The object created on the line above is replaced by the deserialized one. Notice
            // fields are matched to members by name, and a field missing from the notice keeps its
            // empty-string default.
            payData = JsonConvert.DeserializeObject<SendWeChatPayMassageData>(notifyData.ToJson());

            //验签
            string respXml = string.Empty;
            string errMsg = string.Empty;

            // All four checks must pass for the notice to be forwarded. Otherwise respXml stays
            // empty and the sender gets an empty body. The sign covers every field of the notice.
            if (payData.return_code == "SUCCESS"
                && payData.result_code == "SUCCESS"
                && payData.appid == ConfigurationManager.AppSettings["appId"]
                && payData.sign == notifyData.MakeSign())
            {

                // respXml is filled only here; the sender's reply depends on the result of the
                // internal call.
                SendWXPayMassage(payData, out respXml);
            }

            if (errMsg.Length > 0)
            {
                respXml = SpellFailXml("serverproc", errMsg);
            }


            // The reply is written as raw UTF-8 bytes to the output stream, with no content type
            // set here.
            StringBuilder sb = new StringBuilder();
            sb.Append(respXml);
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            Stream outStream = context.Response.OutputStream;
            outStream.Write(bs, 0, bs.Length);
            outStream.Flush();

            DateTime dtEnd = DateTime.Now;
            // The same StringBuilder is cleared and reused to build the log entry, which is
            // written after the response is flushed.
            sb.Length = 0;
            sb.Append("\r\n begin ").Append(dtBegin.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(", ").Append(context.Request.UserHostAddress);
            sb.Append("\r\n").Append(strRec);
            sb.Append("\r\n").Append(respXml);
            sb.Append("\r\n end ").Append(dtEnd.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // Two durations are logged. For example, begin at .000, parse done at .015 and end at
            // .250 gives ", 15, 250 ms".
            sb.Append(", ").Append(dtFormat.Subtract(dtBegin).TotalMilliseconds.ToString("f0"));
            sb.Append(", ").Append(dtEnd.Subtract(dtBegin).TotalMilliseconds.ToString("f0")).Append(" ms");
            sb.Append("\r\n");

            WriteDataLog(sb.ToString());

            
        }

        #region 发送微信支付消息数据
        /// <summary>
        /// Posts the notice's out_trade_no and openid to the internal purchase endpoint and always
        /// leaves respXml set to a complete &lt;xml&gt; reply. The reply is SUCCESS/OK or FAIL with
        /// a message.
        /// </summary>
        private void SendWXPayMassage(SendWeChatPayMassageData payData, out string respXml)
        {
            respXml = string.Empty;
            string reqMsg = string.Empty;
            string payid = string.Empty;
            string nonceStr = string.Empty;

            // The setting and the method name are joined with nothing in between, so the
            // configured base URL must already end with whatever separator the endpoint expects.
            string mchPayUrl = string.Concat(ConfigurationManager.AppSettings["interfaceUrlToWechat"], @"WeChat.submitBuyCodeCouponPay");

             string reqJson = string.Empty;
            WeChatPayCouponCon weChatPayCouponCon = new WeChatPayCouponCon();
            // The notice's out_trade_no is passed on as the coupon code.
            weChatPayCouponCon.code = payData.out_trade_no;

            AppHtml5Interface appHtml5Inter = new AppHtml5Interface();

            // GetPostMsg fills appHtml5Inter through ref; that object is serialized as the JSON
            // body.
            WeChatPayProc.GetPostMsg(weChatPayCouponCon, string.Empty, payData.openid, ref appHtml5Inter);
            reqJson = JsonConvert.SerializeObject(appHtml5Inter);

            string strResJson = String.Empty;
            // The bool result and both ref strings drive what follows: strResJson is parsed as the
            // reply, and reqMsg goes into the FAIL message.
            bool success = CommonFunction.SendHttpPostRequest(ref reqMsg, mchPayUrl, reqJson, ref strResJson);
            CrmAppInterface crmHtml5Inter = new CrmAppInterface();
            try
            {
                // An empty reply string deserializes to null, which the success check below treats
                // as failure.
                crmHtml5Inter = JsonConvert.DeserializeObject<CrmAppInterface>(strResJson);
            }
            catch (JsonException ex)
            {
                // Malformed JSON marks the call failed and adds the parser's message to the text
                // returned in return_msg.
                success = false;
                reqMsg += ex.Message;
            }
            // SUCCESS only when the post went through and the internal reply took the purchase
            // (apiStatus 0).
            success = success && crmHtml5Inter != null && crmHtml5Inter.apiStatus == 0;
            // The reply follows the notify-answer layout: return_code and return_msg inside <xml>,
            // each wrapped in CDATA.
            respXml = "<xml>";
            if (success)
            {
                respXml += "<return_code><![CDATA[SUCCESS]]></return_code>";
                respXml += "<return_msg><![CDATA[OK]]></return_msg>";
            }
            else
            {
                respXml += "<return_code><![CDATA[FAIL]]></return_code>";
                // reqMsg and the reply's info are placed into the CDATA as they are; when the
                // reply is null, the ?. gives an empty string for info.
                respXml += "<return_msg><![CDATA[" + reqMsg + crmHtml5Inter?.info + "]]></return_msg>";
            }
            respXml += "</xml>";

        }
        #endregion

        #region 拼装FAIL回报交易侧XML文档
        /// <summary>
        /// Builds an XML string declared as GBK, with root bfwx_resp, attribute success="N" and
        /// child elements fail_type and message. OuterXml includes the declaration.
        /// </summary>
        private string SpellFailXml(string failType, string msg)
        {
            XmlDocument respDoc = new XmlDocument();
            XmlDeclaration declaration = respDoc.CreateXmlDeclaration("1.0", "GBK", null);
            respDoc.AppendChild(declaration);

            XmlNode respElement = respDoc.CreateElement("bfwx_resp");
            respDoc.AppendChild(respElement);

            XmlUtils.SetAttributeValue(respDoc, respElement, "success", "N");
            XmlUtils.AppendChildTextNode(respDoc, respElement, "fail_type", failType);
            XmlUtils.AppendChildTextNode(respDoc, respElement, "message", msg);

            return respDoc.OuterXml;
        }
        #endregion


        /// <summary>
        /// Returning false means ASP.NET does not pool this handler instance between requests.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

    }

    /// <summary>
    /// Member names match the notice's element names, so the JSON made from the parsed XML fills
    /// them directly. Every member starts as an empty string, never null.
    /// </summary>
    public class SendWeChatPayMassageData
    {
        public string appid = string.Empty;
        public string attach = string.Empty;
        public string bank_type = string.Empty;
        public string cash_fee = string.Empty;
        public string fee_type = string.Empty;
        public string is_subscribe = string.Empty;
        public string mch_id = string.Empty;
        public string nonce_str = string.Empty;
        public string openid = string.Empty;
        public string out_trade_no = string.Empty;
        public string result_code = string.Empty;
        public string return_code = string.Empty;
        public string sign = string.Empty;
        public string time_end = string.Empty;
        public string total_fee = string.Empty;
        public string trade_type = string.Empty;
        public string transaction_id = string.Empty;

        /// <summary>
        /// Appends "( appid=...,attach=...,... )" to sb, listing every member except total_fee in
        /// that fixed order.
        /// </summary>
        public void Log(StringBuilder sb)
        {
            sb.Append("( appid=").Append(this.appid);
            sb.Append(",attach=").Append(this.attach);
            sb.Append(",bank_type=").Append(this.bank_type);
            sb.Append(",cash_fee=").Append(this.cash_fee);
            sb.Append(",fee_type=").Append(this.fee_type);
            sb.Append(",is_subscribe=").Append(this.is_subscribe);
            sb.Append(",mch_id=").Append(this.mch_id);
            sb.Append(",nonce_str=").Append(this.nonce_str);
            sb.Append(",openid=").Append(this.openid);
            sb.Append(",out_trade_no=").Append(this.out_trade_no);
            sb.Append(",result_code=").Append(this.result_code);
            sb.Append(",return_code=").Append(this.return_code);
            sb.Append(",sign=").Append(this.sign);
            sb.Append(",time_end=").Append(this.time_end);
            sb.Append(",trade_type=").Append(this.trade_type);
            sb.Append(",transaction_id=").Append(this.transaction_id);
            sb.Append(" )");
        }
    }

    /// <summary>
    /// Holds the coupon code sent to the purchase interface; code starts as an empty string.
    /// </summary>
    public class WeChatPayCouponCon
    {
        public string code { get; set; }

        public WeChatPayCouponCon()
        {
            this.code = string.Empty;

        }
    }
}
