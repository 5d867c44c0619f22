using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using WeChatProc.CrmBaseClass;
using WxPayAPI;

namespace WeChatProc.WeChatMsg
{
    /// <summary>
    /// What the page hands to the JS-SDK's chooseWXPay for a unified order.
    /// </summary>
    public class Unifiedorder
    {
        public string appId = string.Empty;
        public string timeStamp = string.Empty;
        public string nonceStr = string.Empty;
        public string package = string.Empty;
        public string signType = string.Empty;
        public string paySign = string.Empty;
    }

    /// <summary>
    /// An order as WeChat Pay's order query reports it (total_fee in fen).
    /// </summary>
    public class ChackOrder
    {
        public string out_trade_no = string.Empty;
        public string transaction_id = string.Empty;
        public string trade_state = string.Empty;
        public string total_fee = string.Empty;
        public string time_end = string.Empty;
    }

    /// <summary>
    /// A coupon purchase (amounts in yuan).
    /// </summary>
    public class PayUnifiedorder
    {
        public string couponId = string.Empty;
        public string billId = string.Empty;
        public string storeId = string.Empty;
        public int couponNumber;
        public decimal totalMoney;
        public decimal couponMoney;
        public DateTime validDate;
    }

    /// <summary>
    /// A parking fee payment (amount in yuan).
    /// </summary>
    public class PayUnifiedorder2
    {
        public string orderNo = string.Empty;
        public decimal totalMoney;
    }

    /// <summary>
    /// A gift card purchase (amounts in yuan).
    /// </summary>
    public class PayUnifiedorderGiftCard
    {
        public string billId = string.Empty;
        public decimal totalMoney;
        public decimal payAmount;
        public int quantity;
        public decimal faceAmount;
        public string cardImgId = string.Empty;
        public string cardType = string.Empty;
    }

    /// <summary>
    /// WeChat Pay v2 (XML, MD5 sign with setting KEY) at setting wxPayUrl: unified orders for the
    /// page's JS-SDK, order query and refund. Amounts arrive in yuan and go to WeChat in fen.
    /// </summary>
    public static class WeChatPayProc
    {
        /// <summary>
        /// Coupon purchase; its notice goes to WeChatPayInformation.ashx.
        /// </summary>
        public static bool GetPayUnifiedorder(out string errMsg, out string replyText, out Unifiedorder order, string user, string userId, string couponId, string billId, string storeId, int couponNumber, decimal totalMoney, decimal couponMoney, DateTime validDate)
        {
            string attach = JsonConvert.SerializeObject(new { type = "coupon", userId, couponId, storeId, couponNumber, couponMoney, validDate = validDate.ToString("yyyy-MM-dd") });
            return Unify(out errMsg, out replyText, out order, user, billId, totalMoney, "优惠券", attach, "WeChatPayInformation.ashx");
        }

        /// <summary>
        /// Code coupon purchase; its notice goes to WeChatPayCodeInformation.ashx.
        /// </summary>
        public static bool GetPayUnifiedorderCode(out string errMsg, out string replyText, out Unifiedorder order, string user, string userId, PayUnifiedorder data)
        {
            string attach = JsonConvert.SerializeObject(new { type = "code", userId, data.couponId, data.storeId, data.couponNumber, data.couponMoney, validDate = data.validDate.ToString("yyyy-MM-dd") });
            return Unify(out errMsg, out replyText, out order, user, data.billId, data.totalMoney, "优惠券", attach, "WeChatPayCodeInformation.ashx");
        }

        /// <summary>
        /// Parking fee; its notice goes to WeChatPayInformation.ashx. order is left as it was on failure.
        /// </summary>
        public static bool GetPayUnifiedorder2(ref string msg, ref string error, ref Unifiedorder order, string user, string userId, string orderNo, decimal totalMoney)
        {
            string attach = JsonConvert.SerializeObject(new { type = "park", userId });
            Unifiedorder result;
            if (!Unify(out msg, out error, out result, user, orderNo, totalMoney, "停车费", attach, "WeChatPayInformation.ashx"))
                return false;
            order = result;
            return true;
        }

        /// <summary>
        /// Gift card purchase: payAmount is paid; its notice goes to WeChatPayInformation.ashx.
        /// </summary>
        public static bool GetPayUnifiedorderGiftCard(out string errMsg, out string replyText, out Unifiedorder order, string user, string userId, string billId, decimal totalMoney, decimal payAmount, int quantity, decimal faceAmount, string cardImgId, string cardType, int goumaitype)
        {
            string attach = JsonConvert.SerializeObject(new { type = "giftcard", userId, totalMoney, quantity, faceAmount, cardImgId, cardType, goumaitype });
            return Unify(out errMsg, out replyText, out order, user, billId, payAmount, "礼品卡", attach, "WeChatPayInformation.ashx");
        }

        /// <summary>
        /// pay/unifiedorder (JSAPI) for the user's openid, then the signed parameters for the page.
        /// </summary>
        private static bool Unify(out string errMsg, out string replyText, out Unifiedorder order, string openid, string outTradeNo, decimal money, string body, string attach, string notifyPage)
        {
            order = new Unifiedorder();
            HttpContext context = HttpContext.Current;
            WxPayData data = new WxPayData();
            data.SetValue("trade_type", "JSAPI");
            data.SetValue("openid", openid);
            data.SetValue("out_trade_no", outTradeNo);
            data.SetValue("body", body);
            data.SetValue("total_fee", ToFen(money));
            data.SetValue("spbill_create_ip", context == null ? "127.0.0.1" : context.Request.UserHostAddress);
            data.SetValue("attach", attach);
            data.SetValue("notify_url", ConfigurationManager.AppSettings["payNotifyUrl"] + notifyPage);
            WxPayData reply;
            if (!Call(out errMsg, out replyText, "pay/unifiedorder", data, null, out reply))
                return false;
            WxPayData js = new WxPayData();
            js.SetValue("appId", ConfigurationManager.AppSettings["appId"]);
            js.SetValue("timeStamp", WeChatApi.Timestamp());
            js.SetValue("nonceStr", WeChatApi.NewNonce());
            js.SetValue("package", "prepay_id=" + reply.GetValue("prepay_id"));
            js.SetValue("signType", "MD5");
            order.appId = js.GetValue("appId");
            order.timeStamp = js.GetValue("timeStamp");
            order.nonceStr = js.GetValue("nonceStr");
            order.package = js.GetValue("package");
            order.signType = js.GetValue("signType");
            order.paySign = js.MakeSign();
            return true;
        }

        /// <summary>
        /// pay/orderquery by transaction_id, else by out_trade_no.
        /// </summary>
        public static bool Runcxdd(out string errMsg, out ChackOrder order, string transactionId, string outTradeNo)
        {
            order = new ChackOrder();
            WxPayData data = new WxPayData();
            if (!string.IsNullOrEmpty(transactionId))
                data.SetValue("transaction_id", transactionId);
            else
                data.SetValue("out_trade_no", outTradeNo);
            string replyText;
            WxPayData reply;
            if (!Call(out errMsg, out replyText, "pay/orderquery", data, null, out reply))
                return false;
            order.out_trade_no = reply.GetValue("out_trade_no");
            order.transaction_id = reply.GetValue("transaction_id");
            order.trade_state = reply.GetValue("trade_state");
            order.total_fee = reply.GetValue("total_fee");
            order.time_end = reply.GetValue("time_end");
            return true;
        }

        public static bool Runcxdd2(out string errMsg, out ChackOrder order, string transactionId, string outTradeNo)
        {
            return Runcxdd(out errMsg, out order, transactionId, outTradeNo);
        }

        /// <summary>
        /// Refunds money (yuan) of the order: its total_fee from the order query, then
        /// secapi/pay/refund with the certificate in setting SSLCERT_PATH. One refund number per
        /// order (R + out_trade_no), so a repeated call does not refund twice.
        /// </summary>
        public static bool BackMoney(out string errMsg, string outTradeNo, string user, string userId, string money)
        {
            decimal yuan;
            if (!decimal.TryParse(money, NumberStyles.Number, CultureInfo.InvariantCulture, out yuan) || yuan <= 0)
            {
                errMsg = "退款金额错误：" + money;
                return false;
            }
            ChackOrder order;
            if (!Runcxdd(out errMsg, out order, null, outTradeNo))
                return false;
            WxPayData data = new WxPayData();
            data.SetValue("out_trade_no", outTradeNo);
            data.SetValue("out_refund_no", "R" + outTradeNo);
            data.SetValue("total_fee", order.total_fee);
            data.SetValue("refund_fee", ToFen(yuan));
            string certificate = ConfigurationManager.AppSettings["SSLCERT_PATH"];
            if (!string.IsNullOrEmpty(certificate) && !Path.IsPathRooted(certificate))
                certificate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, certificate);
            string replyText;
            WxPayData reply;
            bool ok = Call(out errMsg, out replyText, "secapi/pay/refund", data, certificate, out reply);
            CommonFunction.InterfaceLog.Info("WeChatPay-BackMoney", user, userId, outTradeNo, money, ok ? "OK" : errMsg);
            return ok;
        }

        /// <summary>
        /// Fills the envelope of a request to the CRM; timestamp in unix seconds.
        /// </summary>
        public static void GetPostMsg(object data, string firstId, string secoundId, ref AppHtml5Interface appHtml5Inter)
        {
            appHtml5Inter.firstId = firstId ?? string.Empty;
            appHtml5Inter.secoundId = secoundId ?? string.Empty;
            appHtml5Inter.timestamp = int.Parse(WeChatApi.Timestamp());
            appHtml5Inter.data = data;
        }

        /// <summary>
        /// Adds appid, mch_id (unless given), nonce_str and sign, posts the XML to wxPayUrl + path and checks the
        /// reply: return_code, its sign, result_code. errMsg gets return_msg / err_code_des, replyText
        /// the raw reply when the call fails.
        /// </summary>
        internal static bool Call(out string errMsg, out string replyText, string path, WxPayData data, string certificatePath, out WxPayData reply)
        {
            errMsg = string.Empty;
            replyText = string.Empty;
            reply = new WxPayData();
            data.SetValue("appid", ConfigurationManager.AppSettings["appId"]);
            if (data.GetValue("mch_id").Length == 0)
                data.SetValue("mch_id", ConfigurationManager.AppSettings["mch_id"]);
            data.SetValue("nonce_str", WeChatApi.NewNonce());
            data.SetValue("sign", data.MakeSign());
            string request = data.ToXml();
            string response = string.Empty;
            string msg = string.Empty;
            if (!CommonFunction.SendHttp(ref msg, "POST", ConfigurationManager.AppSettings["wxPayUrl"] + path, Encoding.UTF8.GetBytes(request), certificatePath, ref response))
            {
                errMsg = msg;
                CommonFunction.InterfaceLog.Error("WeChatPay", path, request, msg);
                return false;
            }
            string failure = null;
            try
            {
                reply.FromXml(response);
            }
            catch (XmlException)
            {
                failure = "微信支付应答格式错误";
            }
            if (failure == null)
            {
                if (reply.GetValue("return_code") != "SUCCESS")
                    failure = reply.GetValue("return_msg");
                else if (reply.GetValue("sign") != reply.MakeSign())
                    failure = "微信支付应答签名错误";
                else if (reply.GetValue("result_code") != "SUCCESS")
                    failure = reply.GetValue("err_code_des");
            }
            if (failure != null)
            {
                errMsg = failure.Length > 0 ? failure : "微信支付处理失败";
                replyText = response;
                CommonFunction.InterfaceLog.Error("WeChatPay", path, request, response);
                return false;
            }
            CommonFunction.InterfaceLog.Info("WeChatPay", path, request, response);
            return true;
        }

        private static int ToFen(decimal yuan)
        {
            return (int)Math.Round(yuan * 100, MidpointRounding.AwayFromZero);
        }
    }
}
