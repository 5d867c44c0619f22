/*
 * Relays POSTed payment notices unchanged to an internal WeChatPay.ashx handler and writes back
 * that handler's reply. When the relay call reports failure, it writes a FAIL XML reply with the
 * error text instead. A GET gets a fixed text reply. Other methods, and bodies under 20 bytes, get
 * an empty one.
 */
using System;
using System.Linq;
using System.Web;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using System.Configuration;
using System.Web.Security;
using System.Security.Cryptography.X509Certificates;
using WxPayAPI;
using BravaLia.Pub;
using WeChatProc;
using WeChatProc.CrmBaseClass;
using WeChatProc.WeChatMsg;
namespace WeChatWeb
{
    /// <summary>
    /// WeChatPayInformation 的摘要说明
    /// </summary>
    public class WeChatPayInformation : IHttpHandler
    {
        /// <summary>
        /// Both log writers pass today's date as yyyy-MM-dd and the text, with null made empty, to
        /// a DailyLogFileWriter rooted at log.message and close it; they differ only in the
        /// "Paylog" and "Payerrorlog" names.
        /// </summary>
        public void WriteDataLog(string sb)
        {
            DateTime dtnow = DateTime.Now;
            DailyLogFileWriter mWriter = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.message"], "Paylog");
            mWriter.Write(dtnow.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            mWriter.Close();
        }

        public void WriteErrorLog(string sb)
        {
            DateTime dtnow = DateTime.Now;

            DailyLogFileWriter mWriter = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.message"], "Payerrorlog");
            mWriter.Write(dtnow.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            mWriter.Close();
        }


        public void ProcessRequest(HttpContext context)
        {
            if (context.Request.HttpMethod.Equals("GET"))
            {
                context.Response.Write("响应成功！");
                return;
            }

            if (!context.Request.HttpMethod.Equals("POST"))
            {
                return;
            }

            // A POST declaring fewer than 20 bytes is ignored with an empty reply.
            if (context.Request.ContentLength < 20)
            {
                return;
            }


            DateTime dtBegin = DateTime.Now;
            StreamReader str = new StreamReader(context.Request.InputStream);
            string strRec = str.ReadToEnd();

            string strResXML = String.Empty;
            string errorMsg = String.Empty;

            StringBuilder sb = new StringBuilder();
            DateTime dtFormat = DateTime.Now;

            // The target is the lanInterfaceUrl setting with "WeChatPay.ashx" appended directly,
            // so the setting must end with a path separator.
            var mchPayUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WeChatPay.ashx";


            // On success, whatever the internal handler returned in strResXML goes back to the
            // sender unchanged. Only a false return makes this handler build its own FAIL reply
            // from errorMsg.
            if(WeChatProc.CommonFunction.SendHttpPostRequest(ref errorMsg, mchPayUrl, strRec, ref strResXML) == false)
            {
                strResXML = "<xml>";
                strResXML += "<return_code><![CDATA[FAIL]]></return_code>";
                strResXML += "<return_msg><![CDATA[" + errorMsg + "]]></return_msg>";
                strResXML += "</xml>";
            }

            // The reply is written as UTF-8 bytes with no content type set here.
            sb.Append(strResXML);
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            Stream outStream = context.Response.OutputStream;
            outStream.Write(bs, 0, bs.Length);
            outStream.Flush();
            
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
