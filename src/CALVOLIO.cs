/*
 * Endpoint for the messaging platform's server callbacks. A GET is the address check: timestamp,
 * nonce and the configured token are sorted, joined and hashed by CommonFunction.Get_SHA_Method1,
 * and echostr is echoed only when that hash equals signature. A POST carries a message. It is
 * decrypted when encrypt_type is present and not raw; otherwise its signature is checked by
 * CheckSignature. The plain text is logged and passed to WeChatInterface.ReplyMsg, or to
 * ReplyMsgToWeChatCustomer when that gives nothing. The reply is written back, encrypted with the
 * same timestamp and nonce in the encrypted case. Three helpers append to daily log files under
 * log.path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web;
using System.Data;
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
    /// CALVOLIO 的摘要说明
    /// </summary>
    public class CALVOLIO : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {

        /// <summary>
        /// Writes to the datalogWeChatInterface file; the two helpers below use datalog and
        /// errorlog. Each call opens and closes its own writer, keyed by today's date.
        /// </summary>
        public void writedatalogBD(string sb)
        {
            DateTime endtime = DateTime.Now;
            BravaLia.Pub.DailyLogFileWriter dl_log = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "datalogWeChatInterface");
            dl_log.Write(endtime.ToString("yyyy-MM-dd"), sb ?? "");
            dl_log.Close();
        }
        public void writedatalog(string sb)
        {
            DateTime endtime = DateTime.Now;
            BravaLia.Pub.DailyLogFileWriter dl_log = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "datalog");
            dl_log.Write(endtime.ToString("yyyy-MM-dd"), sb ?? "");
            dl_log.Close();
        }
        public void writeerrorlog(string sb)
        {
            DateTime endtime = DateTime.Now;
            BravaLia.Pub.DailyLogFileWriter dl_log = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "errorlog");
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
            try
            {
                if (context.Request.HttpMethod == "GET")
                {
                    string signature = string.Empty, timestamp = string.Empty, nonce = string.Empty, echostr = string.Empty;
                    try
                    {
                        // A missing parameter makes the indexer return null and ToString throw, so
                        // the catch ends the request with an empty body.
                        signature = context.Request["signature"].ToString().Trim();
                        timestamp = context.Request["timestamp"].ToString().Trim();
                        nonce = context.Request["nonce"].ToString().Trim();
                        echostr = context.Request["echostr"].ToString().Trim();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    string token = System.Configuration.ConfigurationManager.AppSettings["token"];
                    // The values serve as their own keys, so equal timestamp, nonce or token
                    // values throw ArgumentException, which reaches the outer catch and returns
                    // 500.
                    var dicSort = new Dictionary<string, string>
                    {
                        {timestamp,timestamp},{nonce,nonce},{token,token}
                    };
                    // With timestamp 123, nonce xyz and token abc, the sorted order is 123, abc,
                    // xyz, and the values are concatenated in the order the new dictionary yields
                    // them.
                    var dicSortRes = dicSort.OrderBy(o => o.Key); //对参数进行字典排序
                    Dictionary<string, string> dic = dicSortRes.ToDictionary(o => o.Key, p => p.Value);
                    string signSource = "";
                    Array sortArray = dic.Values.ToArray();
                    for (int i = 0; i < sortArray.Length; i++)
                    {
                        signSource = signSource + sortArray.GetValue(i).ToString().Trim();
                    }
                    if(signature == CommonFunction.Get_SHA_Method1(signSource))
                    {
                        context.Response.Write(echostr);
                    }
                    else
                    {
                        // A mismatch writes the text False instead of echostr.
                        context.Response.Write(false);
                    }
                }
                if (context.Request.HttpMethod == "POST")
                {
                    //. 验证消息真实性;
                    string msg_sign = context.Request["msg_signature"];
                    string wx_timestamp = context.Request["timestamp"];
                    string wx_nonce = context.Request["nonce"];
                    //接收的方式：（请求参数 encrypt_type，加密方式：aes(密文方式) 或 raw(明文方式)，默认为raw）
                    string wx_encrypt_type = context.Request["encrypt_type"];     //aes||raw
                    string postData = CommonFunction.Get_POST_Str(context);
                    int ret = 0;
                    string sMsg = ""; //解析之后的明文;
                    // Only a null encrypt_type or exactly raw takes the plain path; any other
                    // value goes through DecryptMsg.
                    if (wx_encrypt_type != null && wx_encrypt_type != "raw")
                    {
                        //解密;
                        ret = CommonFunction.DecryptMsg(msg_sign, wx_timestamp, wx_nonce, postData, ref sMsg);
                        if (ret != 0)
                        {
                            //这里返回错误信息，请查阅错误码不解析;
                            context.Response.Write("ERR: Decrypt fail, ret: " + ret);
                            return;
                        }
                    }
                    else
                    {
                        // In plain mode the signature parameter is checked rather than
                        // msg_signature; a failure writes False and stops.
                        if (!CheckSignature(context.Request["signature"], wx_timestamp, wx_nonce))
                        {
                            context.Response.Write(false);
                            return;
                        }
                        sMsg = postData;
                    }
                    writedatalog("\r\n:--->content<---\r\n" + sMsg);
                    string replyErr = "";
                    string Rep_weixinmsg = WeChatProc.WeChatMsg.WeChatInterface.ReplyMsg(ref replyErr, sMsg);
                    // A non-empty replyErr ends the request with an empty body after logging.
                    if (replyErr.Length > 0)
                    {
                        writeerrorlog("\r\n:errer：" + replyErr);
                        return;
                    }

                    string sRespContent = "";
                    // The fallback runs only when ReplyMsg returned an empty string without an
                    // error.
                    if (Rep_weixinmsg.Length <= 0) //发送给微信客户端的消息;
                    {
                        Rep_weixinmsg = WeChatProc.WeChatMsg.WeChatInterface.ReplyMsgToWeChatCustomer(ref replyErr, sMsg);
                    }

                    // Encryption reuses the request's timestamp and nonce; a non-zero result
                    // writes the error text and nothing else.
                    if (wx_encrypt_type != null && wx_encrypt_type != "raw")
                    {
                        //加密;
                        ret = CommonFunction.EncryptMsg(Rep_weixinmsg, wx_timestamp, wx_nonce, ref sRespContent);
                        if (ret != 0)
                        {
                            //这里返回错误信息，请查阅错误码不解析;
                            context.Response.Write("ERR: Decrypt fail, ret: " + ret);
                            return;
                        }
                        context.Response.Write(sRespContent);
                    }
                    else
                    {
                        context.Response.Write(Rep_weixinmsg);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack included, goes to errorlog before the 500 status
                // is set.
                writeerrorlog(ex.ToString());
                context.Response.Status = "500 INTERNAL SERVER ERROR";
            }
        }

        /// <summary>
        /// Any null input, or a missing token setting, gives false. Otherwise timestamp, nonce and
        /// token are trimmed, sorted with the default string comparer, concatenated and hashed, and
        /// the hash is compared to the trimmed signature. Unlike the GET path it sorts an array, so
        /// equal values do not throw.
        /// </summary>
        private static bool CheckSignature(string signature, string timestamp, string nonce)
        {
            string token = System.Configuration.ConfigurationManager.AppSettings["token"];
            if (signature == null || timestamp == null || nonce == null || token == null)
            {
                return false;
            }
            string[] parts = new string[] { timestamp.Trim(), nonce.Trim(), token };
            string signSource = string.Concat(parts.OrderBy(o => o).Select(o => o.Trim()).ToArray());
            return signature.Trim() == CommonFunction.Get_SHA_Method1(signSource);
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
