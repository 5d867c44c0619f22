/*
 * Turns sale, points-used and parking data into WeChat template messages and sends them to
 * followers with the account's access token. It also looks up the openid behind a WeChat Pay
 * payment code. Each public sender maps its fields onto SendTemplate's opening line, ordered
 * keywords and remark. SendTemplate posts the JSON to the template API, hands back WeChat's msgid
 * and, when asked, appends the message to a daily savemsg log. GetOpenid goes through
 * WeChatPayProc.Call, which adds appid, nonce and sign and checks the reply's sign.
 */
using System;
using System.Configuration;
using BravaLia.Pub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    /// <summary>
    /// A sale on a member card, for the sale template message.
    /// </summary>
    public class SendWeChatSendMassageData
    {
        public string OpenId = string.Empty;
        public string MemberId = string.Empty;
        public string CardCode = string.Empty;
        public string TimeShopping = string.Empty;
        public string StoreId = string.Empty;
        public string StoreName = string.Empty;
        public string ServerBillId = string.Empty;
        public string Sale = string.Empty;
        public string Balance = string.Empty;
        public string Cent = string.Empty;
        public string ValidCent = string.Empty;
        /// <summary>
        /// SendMessageFromCRM saves the message only when this is "Y" or "y"; any other value,
        /// empty included, sends without saving.
        /// </summary>
        public string IsSaveMsg = string.Empty;
        public string publicId = string.Empty;
        public bool isSearch;
    }

    /// <summary>
    /// The same sale, as the CRM posts it in JSON.
    /// </summary>
    public class SendSellMessageFromCRM : SendWeChatSendMassageData
    {
    }

    /// <summary>
    /// Points used from a member card, for the points template message.
    /// </summary>
    public class SendWeChatSendMassageData_CentUsed
    {
        public string OpenId = string.Empty;
        public string MemberId = string.Empty;
        public string CardCode = string.Empty;
        public string TimeShopping = string.Empty;
        public string StoreId = string.Empty;
        public string StoreName = string.Empty;
        public string BillId = string.Empty;
        public string Cent = string.Empty;
        public string ValidCent = string.Empty;
        public string vipName = string.Empty;
        public string IsSaveMsg = string.Empty;
        public string publicId = string.Empty;
        public bool isSearch;
    }

    /// <summary>
    /// A paid parking fee, for the parking template message.
    /// </summary>
    public class ParkWeChatSendMassageData
    {
        public string openid = string.Empty;
        public string carNo = string.Empty;
        public string inTime = string.Empty;
        public string payTime = string.Empty;
        public string parkTime = string.Empty;
        public string payMoney = string.Empty;
    }

    /// <summary>
    /// When mch_id is empty, WeChatPayProc.Call fills it from setting mch_id; otherwise the given
    /// value is what gets signed and sent.
    /// </summary>
    public class GetOpenidData
    {
        public string mch_id = string.Empty;
        public string auth_code = string.Empty;
    }

    /// <summary>
    /// Template messages to followers, and the openid behind a WeChat Pay payment code.
    /// </summary>
    public static class WeChatSendMassage
    {
        /// <summary>
        /// data must not be null. The keywords go out in this order as keyword1 to keyword5: card
        /// code, store name, time, sale and points gained. Points gained and available also appear
        /// in the remark.
        /// </summary>
        public static bool SendMessage_WX(ref string err, ref string serverMsgId, SendWeChatSendMassageData data, bool isSaveMsg)
        {
            return SendTemplate(ref err, ref serverMsgId, data.OpenId, "TemplateSale", "您好，您的会员卡有一笔新的消费。",
                "本次获得积分" + data.Cent + "，可用积分" + data.ValidCent + "。", isSaveMsg,
                data.CardCode, data.StoreName, data.TimeShopping, data.Sale, data.Cent);
        }

        /// <summary>
        /// Four keywords, in order: card code, store name, time and points used. vipName is put
        /// into the opening line, so an empty name still sends.
        /// </summary>
        public static bool SendMessage_CentUsed(ref string err, ref string serverMsgId, SendWeChatSendMassageData_CentUsed data, bool isSaveMsg)
        {
            return SendTemplate(ref err, ref serverMsgId, data.OpenId, "TemplateCent", "尊敬的" + data.vipName + "，您的会员卡积分已使用。",
                "可用积分" + data.ValidCent + "。", isSaveMsg,
                data.CardCode, data.StoreName, data.TimeShopping, data.Cent);
        }

        public static bool SendMessage_TCJF(ref string err, ParkWeChatSendMassageData data)
        {
            if (data == null)
            {
                err = NoData;
                return false;
            }
            string serverMsgId = string.Empty;
            // Parking messages are never saved, and their msgid is dropped.
            return SendTemplate(ref err, ref serverMsgId, data.openid, "TemplatePark", "您的停车费已支付成功。", "感谢您的光临。", false,
                data.carNo, data.inTime, data.payTime, data.parkTime, data.payMoney);
        }

        /// <summary>
        /// The sale message, as the CRM posts it.
        /// </summary>
        public static bool SendMessageFromCRM(ref string msg, SendSellMessageFromCRM data)
        {
            if (data == null)
            {
                msg = NoData;
                return false;
            }
            string serverMsgId = string.Empty;
            // SendSellMessageFromCRM derives from SendWeChatSendMassageData, so the CRM's data is
            // passed on as it is.
            return SendMessage_WX(ref msg, ref serverMsgId, data, data.IsSaveMsg == "Y" || data.IsSaveMsg == "y");
        }

        /// <summary>
        /// Whether messages can be sent: the account has an access token.
        /// </summary>
        public static bool SendMessageFromCRMtest(ref string msg)
        {
            // Nothing is sent here; the check only shows whether a token can be had right now.
            if (string.IsNullOrEmpty(Access_token.GetAccess_token().access_token))
            {
                msg = "获取access_token失败";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The openid of the user who showed a WeChat Pay payment code (tools/authcodetoopenid).
        /// </summary>
        public static bool GetOpenid(ref string err, ref string openid, GetOpenidData data)
        {
            WxPayAPI.WxPayData request = new WxPayAPI.WxPayData();
            request.SetValue("mch_id", data.mch_id);
            request.SetValue("auth_code", data.auth_code);
            string replyText;
            WxPayAPI.WxPayData reply;
            // On failure err already holds Call's message, such as WeChat's return_msg or
            // err_code_des.
            if (!WeChatMsg.WeChatPayProc.Call(out err, out replyText, "tools/authcodetoopenid", request, null, out reply))
                return false;
            openid = reply.GetValue("openid");
            // A reply that passed every check but carries no openid still counts as a failure.
            if (openid.Length > 0)
                return true;
            err = "未返回openid";
            return false;
        }

        private const string NoData = "请求数据为空";

        /// <summary>
        /// Sends the template in setting templateKey to openid: first, keyword1… in order, remark.
        /// serverMsgId = WeChat's msgid; with isSaveMsg the message and msgid also go to the savemsg log.
        /// </summary>
        private static bool SendTemplate(ref string err, ref string serverMsgId, string openid, string templateKey,
            string first, string remark, bool isSaveMsg, params string[] keywords)
        {
            JObject data = new JObject();
            data["first"] = new JObject { ["value"] = first };
            // Keywords are numbered from 1 in argument order, so three arguments give keyword1 to
            // keyword3; a null keyword is sent as an empty value.
            for (int i = 0; i < keywords.Length; i++)
                data["keyword" + (i + 1)] = new JObject { ["value"] = keywords[i] ?? string.Empty };
            data["remark"] = new JObject { ["value"] = remark };
            JObject message = new JObject
            {
                ["touser"] = openid ?? string.Empty,
                ["template_id"] = ConfigurationManager.AppSettings[templateKey] ?? string.Empty,
                ["data"] = data
            };
            JObject reply = null;
            // The body is a non-null string, so CallWithToken posts it. The call fails with err
            // set when there is no token or WeChat answers an error.
            if (!WeChatApi.CallWithToken(ref err, "cgi-bin/message/template/send", message.ToString(Formatting.None), ref reply))
                return false;
            // A reply without msgid leaves serverMsgId empty, yet the send still counts as
            // successful.
            serverMsgId = (string)reply["msgid"] ?? string.Empty;
            if (isSaveMsg)
            {
                // The message is logged only after WeChat accepted it. Each entry is one line,
                // "HH:mm:ss msgid:<id> <json>", in the file for the current date, and the writer
                // is closed after every message.
                DailyLogFileWriter writer = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.message"], "savemsg");
                writer.Write(DateTime.Now.ToString("yyyy-MM-dd"), DateTime.Now.ToString("HH:mm:ss") + " msgid:" + serverMsgId + " " + message.ToString(Formatting.None));
                writer.Close();
            }
            return true;
        }
    }
}
