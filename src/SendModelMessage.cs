/*
 * Accepts a POST whose func query value is SendPark, turns the JSON body into a
 * ParkWeChatSendMassageData and passes it to WeChatSendMassage.SendMessage_TCJF. It answers with
 * an ErrMsg object as JSON. The start and end of each request go to a daily datalog under the
 * log.release path, and exceptions go to errorlog.
 */
using System;

using System.Web;
using System.Data.SqlClient;

using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;

using WeChatProc.WeChatMsg;
using WeChatProc;
 
using BravaLia.Pub;
using System.Configuration;

namespace WeChatWeb
{
    /// <summary>
    /// SendModelMessage 的摘要说明
    /// </summary>
    public class SendModelMessage : IHttpHandler
    {
        /// <summary>
        /// Success gives errCode 0 and result "ok"; failure gives errCode 1000, with the sender's
        /// error text in errMessage and an empty result.
        /// </summary>
        public class ErrMsg
        {
            public int errCode;
            public string errMessage = string.Empty;
            public string result=string.Empty;
        }
        public void writedatalog(string sb)
        {
            DateTime endtime = DateTime.Now;
            BravaLia.Pub.DailyLogFileWriter dl_log = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.release"], "datalog");
            dl_log.Write(endtime.ToString("yyyy-MM-dd"), sb ?? "");
            dl_log.Close();
        }
        public void writeerrorlog(string sb)
        {
            DateTime endtime = DateTime.Now;
            BravaLia.Pub.DailyLogFileWriter dl_log = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.release"], "errorlog");
            dl_log.Write(endtime.ToString("yyyy-MM-dd"), sb ?? "");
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
            // The body is read before the try block, so a failure while reading it is neither
            // logged here nor turned into a 500.
            string postdata = CommonFunction.Get_POST_Str(context);

            ErrMsg ret = new ErrMsg();
            try
            {
                writedatalog("\r\n:--->start<-uri:" + context.Request.Url + "--time:" +System.DateTime.Now.ToString() + "----------------------------------------------------------------------------");
                // For other methods ret keeps its defaults, and the reply is
                // {"errCode":0,"errMessage":"","result":""}.
                if (context.Request.HttpMethod == "POST")
                {
                    string returnerrinfo = string.Empty;
                    bool flag=false;
                    string func = context.Request["func"];
                    // An unknown or missing func leaves flag false and returnerrinfo empty, so the
                    // reply is errCode 1000 with an empty errMessage.
                    if (func == "SendPark")
                    {
                        WeChatProc.ParkWeChatSendMassageData ModelMeg= new WeChatProc.ParkWeChatSendMassageData(); 
                        string errorinfo = string.Empty;
                        ModelMeg = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.ParkWeChatSendMassageData>(postdata);
                        flag = WeChatProc.WeChatSendMassage.SendMessage_TCJF(ref errorinfo, ModelMeg);
                        if (flag == false)
                        {
                            returnerrinfo = errorinfo;
                        }
                    }
                    if (flag == true)
                    {
                        ret.result = "ok";
                    }
                    else
                    {
                        ret.errCode = 1000;
                        ret.errMessage = returnerrinfo;
                    }
                 }
                context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(ret));
                // The object is serialized a second time for the log, giving the same text that
                // was written to the client.
                writedatalog("\r\n:--->end<-content:" + Newtonsoft.Json.JsonConvert.SerializeObject(ret) + "--time:--" + System.DateTime.Now.ToString() + "----------------------------------------------------------------------------\r\n");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                writeerrorlog("\r\n:errer：" + ex.Message);
                context.Response.Status = "500 INTERNAL SERVER ERROR";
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
}
