/*
 * Accepts the CRM's framed XML over HTTP POST and answers in the same framing: a 20-byte header
 * made of the tag BFCRMXML, a 4-character function code and an 8-digit body length, followed by
 * the XML itself. ProcessRequest checks and reads the frame, then routes the code to one of three
 * workers. It wraps whatever XML they produce, or a failure XML built by SpellFailXml, back into a
 * header, and finally writes a timing entry to a daily data log. Each worker parses bfcrm_req
 * child elements into a request object, checks the required ones, calls WeChatSendMassage and
 * builds a bfcrm_resp success document.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using System.Xml;
using System.Configuration;
using BravaLia.Pub;
using WeChatProc;

namespace WeChatWeb
{
    /// <summary>
    /// SendMessage 的摘要说明
    /// </summary>
    public class SendMessage : IHttpHandler
    {
        /// <summary>
        /// Appends one entry to the datalog file under the log.message setting, passing today's
        /// date as yyyy-MM-dd along with the text; a null text is written as empty.
        /// </summary>
        public void WriteDataLog(string sb)
        {
            DateTime now = DateTime.Now;
            DailyLogFileWriter dataWriter = new DailyLogFileWriter(
                ConfigurationManager.AppSettings["log.message"], "datalog");
            dataWriter.Write(now.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            dataWriter.Close();
        }

        /// <summary>
        /// Same as WriteDataLog, but writes into the errorlog file.
        /// </summary>
        public void WriteErrorLog(string sb)
        {
            DateTime now = DateTime.Now;
            DailyLogFileWriter errWriter = new DailyLogFileWriter(
                ConfigurationManager.AppSettings["log.message"], "errorlog");
            errWriter.Write(now.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            errWriter.Close();
        }

        public void ProcessRequest(HttpContext context)
        {
            // A GET answers with a fixed text so the gateway link can be tested; any method other
            // than GET or POST gets an empty reply.
            if (context.Request.HttpMethod.Equals("GET")) //测试网关连接
            {
                context.Response.Write("响应成功！");
                return;
            }
            else if (!context.Request.HttpMethod.Equals("POST"))
            {
                return;
            }
            // A body shorter than the 20-byte header cannot be a frame, so it is dropped without a
            // reply.
            if (context.Request.ContentLength < 20)
            {
                return;
            }
            DateTime beginTime = DateTime.Now;
            Stream httpBody = context.Request.InputStream;
            //此段代码主要用于读取网络流
            int intHeadLen = 20;
            byte[] bufHead = new byte[intHeadLen];
            int intOffset = 0;
            // Stream.Read may return fewer bytes than asked, so the header is read in a loop until
            // all 20 bytes arrive; a 0 return means the stream ended early and the request is
            // dropped.
            while (intOffset < intHeadLen)
            {
                int readLen = httpBody.Read(bufHead, intOffset, intHeadLen - intOffset);
                if (readLen == 0)
                {
                    return;
                }
                intOffset += readLen;
            }
            // Header layout: bytes 0–7 hold the tag, 8–11 the function code and 12–19 the decimal
            // body length. For example, header BFCRMXML050200000123 gives code 0502 and a length
            // of 123, so ContentLength must be 143.
            if (!Encoding.Default.GetString(bufHead, 0, 8).Equals("BFCRMXML"))
            {
                return;
            }
            string strFuncCode = Encoding.Default.GetString(bufHead, 8, 4);
            // NumberStyles.None accepts digits only, so a sign, a space or any other character in
            // the length field makes int.Parse throw.
            int intXmlLength = int.Parse(Encoding.Default.GetString(bufHead, 12, 8), System.Globalization.NumberStyles.None);
            if (intXmlLength != (context.Request.ContentLength - intHeadLen))
            {
                return;
            }
            // The buffer is sized to the whole body and the XML is read into it from offset 20
            // (intOffset after the header loop), so the header slot stays empty and the XML slice
            // starts at intOffset.
            bufHead = new byte[context.Request.ContentLength];
            int totalTemp = 0;
            // This loops again for partial reads and stops once exactly intXmlLength bytes are in,
            // so no byte past the declared length is read.
            while (totalTemp < intXmlLength)
            {
                int readLen = httpBody.Read(bufHead, intOffset + totalTemp, intXmlLength - totalTemp);
                if (readLen == 0)
                {
                    return;
                }
                totalTemp += readLen;
            }
            // Encoding.Default, the server's ANSI code page, decodes the request, and the same
            // encoding encodes the reply below, so both sides must agree on it.
            string strXmlReq = Encoding.Default.GetString(bufHead, intOffset, intXmlLength);
            DateTime reqTime = DateTime.Now;
            string strXmlResp = string.Empty;
            string strProcErr = string.Empty;
            string strOtherErr = string.Empty;
            // Exceptions from a worker, such as malformed XML in LoadXml, become a serverproc
            // failure reply instead of escaping the handler.
            try
            {
                if (strFuncCode.Equals("0502")) //发送公众号消息
                {
                    SendWXMassage(strXmlReq, out strXmlResp);
                }
                else if (strFuncCode.Equals("0503")) //发送公众号消息
                {
                    SendWXMessage_CentUsed(strXmlReq, out strXmlResp);
                }
                else if (strFuncCode.Equals("0504"))//获取openid
                {
                    GetOpenid(strXmlReq, out strXmlResp);
                }
                else
                {
                    strProcErr = strFuncCode + "功能代码不存在！";
                }
            }
            catch (Exception exp)
            {
                strProcErr = exp.Message;
            }
            // Any processing error replaces the worker's XML with the failure document.
            if (strProcErr.Length > 0)
            {
                strXmlResp = SpellFailXml("serverproc", strProcErr);
            }
            StringBuilder respBuf = new StringBuilder();
            // The reply header has no function code, only the tag plus the XML's byte count in
            // eight digits; e.g. 57 bytes gives BFCRMXML00000057. The count uses the same encoding
            // as GetBytes, so it is a true byte length.
            respBuf.Append("BFCRMXML").Append(Encoding.Default.GetByteCount(strXmlResp).ToString("d8")).Append(strXmlResp);
            byte[] dataResp = Encoding.Default.GetBytes(respBuf.ToString());
            Stream httpResp = context.Response.OutputStream;
            httpResp.Write(dataResp, 0, dataResp.Length);
            httpResp.Flush();
            DateTime endTime = DateTime.Now;
            StringBuilder dataLogStr = new StringBuilder();
            // The entry records the function code, start time and caller address, then both XMLs,
            // the end time and two durations: reading the request (reqTime minus beginTime) and
            // the whole call.
            dataLogStr.Append("\r\n begin ").Append(strFuncCode).Append(","). Append(beginTime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(", ").Append(context.Request.UserHostAddress);
            dataLogStr.Append("\r\n").Append(strXmlReq);
            dataLogStr.Append("\r\n").Append(strXmlResp);
            dataLogStr.Append("\r\n end ").Append(endTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            dataLogStr.Append(", ").Append(reqTime.Subtract(beginTime).TotalMilliseconds.ToString("f0"));
            dataLogStr.Append(", ").Append(endTime.Subtract(beginTime).TotalMilliseconds.ToString("f0")).Append(" ms");
            dataLogStr.Append("\r\n");
            WriteDataLog(dataLogStr.ToString());
            if (strOtherErr.Length > 0)
            {
                dataLogStr.Length = 0;
                dataLogStr.Append("\r\n request ").Append(strFuncCode).Append(",").Append(beginTime.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(", ").Append(context.Request.UserHostAddress);
                dataLogStr.Append("\r\n").Append(strXmlReq);
                dataLogStr.Append("\r\n error ").Append(endTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                dataLogStr.Append(", ").Append(reqTime.Subtract(beginTime).TotalMilliseconds.ToString("f0"));
                dataLogStr.Append(", ").Append(endTime.Subtract(beginTime).TotalMilliseconds.ToString("f0")).Append(" ms");
                dataLogStr.Append("\r\n").Append(strOtherErr);
                WriteErrorLog(dataLogStr.ToString());
            }
        }

        /// <summary>
        /// Handles code 0502: maps the request elements onto SendWeChatSendMassageData, sends
        /// through WeChatSendMassage.SendMessage_WX and returns its server message id.
        /// </summary>
        void SendWXMassage(string reqXml, out string respXml)
        {
            respXml = string.Empty;
            XmlDocument reqDoc = new XmlDocument();
            // With no resolver, DTDs or entities that point to outside resources are not fetched
            // while the request loads.
            reqDoc.XmlResolver = null;
            reqDoc.LoadXml(reqXml);
            XmlElement reqElement = reqDoc.DocumentElement;

            string IsSearch = string.Empty;
            SendWeChatSendMassageData reqInfo = new SendWeChatSendMassageData();
            XmlUtils.GetChildTextNodeValue(reqElement, "openid", ref reqInfo.OpenId);
            XmlUtils.GetChildTextNodeValue(reqElement, "member_id", ref reqInfo.MemberId);
            XmlUtils.GetChildTextNodeValue(reqElement, "member_code", ref reqInfo.CardCode);
            XmlUtils.GetChildTextNodeValue(reqElement, "time_shopping", ref reqInfo.TimeShopping);
            XmlUtils.GetChildTextNodeValue(reqElement, "store_id", ref reqInfo.StoreId);
            XmlUtils.GetChildTextNodeValue(reqElement, "store_name", ref reqInfo.StoreName);
            XmlUtils.GetChildTextNodeValue(reqElement, "server_bill_id", ref reqInfo.ServerBillId);
            XmlUtils.GetChildTextNodeValue(reqElement, "sale", ref reqInfo.Sale);
            XmlUtils.GetChildTextNodeValue(reqElement, "balance", ref reqInfo.Balance);
            XmlUtils.GetChildTextNodeValue(reqElement, "cent", ref reqInfo.Cent);
            XmlUtils.GetChildTextNodeValue(reqElement, "valid_cent", ref reqInfo.ValidCent);
            XmlUtils.GetChildTextNodeValue(reqElement, "is_search", ref IsSearch);
            // Only Y or y counts as yes; any other value means no.
            reqInfo.isSearch = IsSearch.Equals("Y") || IsSearch.Equals("y");
            bool is_save_msg = false;
            XmlUtils.GetChildTextNodeValue(reqElement, "is_save_msg", ref reqInfo.IsSaveMsg);
            is_save_msg = reqInfo.IsSaveMsg.Equals("Y") || reqInfo.IsSaveMsg.Equals("y");

            // The public account id comes from the publicid setting; if the setting is missing,
            // ToString throws and ProcessRequest turns that into a serverproc failure.
            reqInfo.publicId = System.Configuration.ConfigurationManager.AppSettings["publicid"].ToString();

            string errMsg = string.Empty;
            // Each failed check overwrites errMsg, so only the last failing one is reported; with
            // openid empty, the openid message wins whatever member_id holds.
            if (reqInfo.OpenId.Length == 0)
            {
                errMsg = "元素bfcrm_req必须有子元素openid必须有值";
            }
            if (reqInfo.MemberId.Length == 0)
            {
                errMsg = "元素bfcrm_req必须有子元素member_id必须有值";
            }
            if (reqInfo.OpenId.Length == 0)
            {
                errMsg = "元素bfcrm_req必须有子元素openid必须有值";
            }
            if (errMsg.Length > 0)
            {
                // reqdata marks bad input, logic marks a refusal from the send call, and
                // serverproc marks a failure inside the handler.
                respXml = SpellFailXml("reqdata", errMsg);
                return;
            }
            string serverMsgId = string.Empty;
            if (!WeChatSendMassage.SendMessage_WX(ref errMsg, ref serverMsgId, reqInfo,is_save_msg))
            {
                respXml = SpellFailXml("logic", errMsg);
                return;
            }
            XmlDocument respDoc = new XmlDocument();
            // The declaration names GBK, and OuterXml keeps it in the reply text.
            XmlDeclaration declaration = respDoc.CreateXmlDeclaration("1.0", "GBK", null);
            respDoc.AppendChild(declaration);
            XmlNode respElement = respDoc.CreateElement("bfcrm_resp");
            respDoc.AppendChild(respElement);
            XmlUtils.SetAttributeValue(respDoc, respElement, "success", "Y");
            XmlUtils.AppendChildTextNode(respDoc, respElement, "serverMsgID", serverMsgId);
            respXml = respDoc.OuterXml;
        }

        /// <summary>
        /// Handles code 0503, the points-used notice. It follows the same flow as SendWXMassage,
        /// but carries a bill id and member name instead of sale and balance data, and sends
        /// through SendMessage_CentUsed.
        /// </summary>
        void SendWXMessage_CentUsed(string reqXml, out string respXml)
        {
            respXml = string.Empty;
            XmlDocument reqDoc = new XmlDocument();
            reqDoc.XmlResolver = null;
            reqDoc.LoadXml(reqXml);
            XmlElement reqElement = reqDoc.DocumentElement;

            string IsSearch = string.Empty;
            SendWeChatSendMassageData_CentUsed reqInfo = new SendWeChatSendMassageData_CentUsed();
            XmlUtils.GetChildTextNodeValue(reqElement, "openid", ref reqInfo.OpenId);
            XmlUtils.GetChildTextNodeValue(reqElement, "member_id", ref reqInfo.MemberId);
            XmlUtils.GetChildTextNodeValue(reqElement, "member_code", ref reqInfo.CardCode);
            XmlUtils.GetChildTextNodeValue(reqElement, "time_shopping", ref reqInfo.TimeShopping);
            XmlUtils.GetChildTextNodeValue(reqElement, "store_id", ref reqInfo.StoreId);
            XmlUtils.GetChildTextNodeValue(reqElement, "store_name", ref reqInfo.StoreName);
            XmlUtils.GetChildTextNodeValue(reqElement, "bill_id", ref reqInfo.BillId);
            XmlUtils.GetChildTextNodeValue(reqElement, "cent", ref reqInfo.Cent);
            XmlUtils.GetChildTextNodeValue(reqElement, "valid_cent", ref reqInfo.ValidCent);
            XmlUtils.GetChildTextNodeValue(reqElement, "vip_name", ref reqInfo.vipName);
            XmlUtils.GetChildTextNodeValue(reqElement, "is_search", ref IsSearch);
            reqInfo.isSearch = IsSearch.Equals("Y") || IsSearch.Equals("y");
            bool is_save_msg = false;
            XmlUtils.GetChildTextNodeValue(reqElement, "is_save_msg", ref reqInfo.IsSaveMsg);
            is_save_msg = reqInfo.IsSaveMsg.Equals("Y") || reqInfo.IsSaveMsg.Equals("y");

            reqInfo.publicId = System.Configuration.ConfigurationManager.AppSettings["publicid"].ToString();

            string errMsg = string.Empty;
            // openid and member_id are both required; when both are empty, the member_id message
            // is reported because it is set last.
            if (reqInfo.OpenId.Length == 0)
            {
                errMsg = "元素bfcrm_req必须有子元素openid必须有值";
            }
            if (reqInfo.MemberId.Length == 0)
            {
                errMsg = "元素bfcrm_req必须有子元素member_id必须有值";
            }
            if (errMsg.Length > 0)
            {
                respXml = SpellFailXml("reqdata", errMsg);
                return;
            }
            string serverMsgId = string.Empty;
            if (!WeChatSendMassage.SendMessage_CentUsed(ref errMsg, ref serverMsgId, reqInfo, is_save_msg))
            {
                respXml = SpellFailXml("logic", errMsg);
                return;
            }
            XmlDocument respDoc = new XmlDocument();
            XmlDeclaration declaration = respDoc.CreateXmlDeclaration("1.0", "GBK", null);
            respDoc.AppendChild(declaration);
            XmlNode respElement = respDoc.CreateElement("bfcrm_resp");
            respDoc.AppendChild(respElement);
            XmlUtils.SetAttributeValue(respDoc, respElement, "success", "Y");
            XmlUtils.AppendChildTextNode(respDoc, respElement, "serverMsgID", serverMsgId);
            respXml = respDoc.OuterXml;
        }

        /// <summary>
        /// Handles code 0504: takes mch_id and auth_code, asks WeChatSendMassage.GetOpenid for the
        /// matching openid and returns it in an OpenId element.
        /// </summary>
        void GetOpenid(string reqXml, out string respXml)
        {
            respXml = string.Empty;
            XmlDocument reqDoc = new XmlDocument();
            reqDoc.XmlResolver = null;
            reqDoc.LoadXml(reqXml);
            XmlElement reqElement = reqDoc.DocumentElement;

            GetOpenidData reqInfo = new GetOpenidData();
            XmlUtils.GetChildTextNodeValue(reqElement, "mch_id", ref reqInfo.mch_id);
            XmlUtils.GetChildTextNodeValue(reqElement, "auth_code", ref reqInfo.auth_code);
            string errMsg = string.Empty;
            if (reqInfo.mch_id.Length == 0)
            {
                errMsg = "元素bfcrm_req必须有子元素mch_id必须有值";
            }
            // auth_code's message wins when both values are empty.
            if (reqInfo.auth_code.Length == 0)
            {
                errMsg = "元素bfcrm_req必须有子元素auth_code必须有值";
            }
            if (errMsg.Length > 0)
            {
                respXml = SpellFailXml("reqdata", errMsg);
                return;
            }
            string openid = string.Empty;
            if (!WeChatSendMassage.GetOpenid(ref errMsg, ref openid, reqInfo))
            {
                respXml = SpellFailXml("logic", errMsg);
                return;
            }
            XmlDocument respDoc = new XmlDocument();
            XmlDeclaration declaration = respDoc.CreateXmlDeclaration("1.0", "GBK", null);
            respDoc.AppendChild(declaration);
            XmlNode respElement = respDoc.CreateElement("bfcrm_resp");
            respDoc.AppendChild(respElement);
            XmlUtils.SetAttributeValue(respDoc, respElement, "success", "Y");
            XmlUtils.AppendChildTextNode(respDoc, respElement, "OpenId", openid);
            respXml = respDoc.OuterXml;
        }

        /// <summary>
        /// Builds the failure document with a bfwx_resp root, unlike the bfcrm_resp root of success
        /// replies, with success N and fail_type and message children.
        /// </summary>
        string SpellFailXml(string failType, string msg)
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

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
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
