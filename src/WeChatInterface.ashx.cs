/*
 * Forwards POST calls to WXHandler.ashx under the "lanInterfaceUrl" setting, keeping the caller's
 * query string, and writes the upstream JSON back unchanged when the call succeeds. Coupon
 * purchase services pass through a shared in-flight counter. Each such request increments it, is
 * refused with apiStatus 3 if the count goes past the configured maximum, and decrements it again
 * in a finally block. Any other failure, including a non-POST method or an exception, becomes a
 * CrmAppInterface reply with apiStatus 1 and a generic busy message. apiStatus 3 replies also
 * carry the wait and polling times read from configuration.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using WeChatProc;
using BravaLia.Pub;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace WeChatWeb
{
    /// <summary>
    /// WeChatInterface 的摘要说明
    /// </summary>
    public class WeChatInterface : IHttpHandler
    {
        #region 通信返回对象格式
        /// <summary>
        /// This failure envelope is sent only when forwarding did not succeed. The defaults of 30
        /// and 5 seconds stay in place except in the busy case, where configuration overwrites
        /// them.
        /// </summary>
        [Serializable]
        public class CrmAppInterface
        {
            public int apiStatus;       //接口调用状态 0成功  1接口调用通信失败 2参数非法 3 繁忙 4不存在
            public int sysStatus;       //系统返回状态 0则为成功，1为业务逻辑错误，
            public int timestamp;       //时间戳
            public int isVip;           //是否VIP标记（如果用户认证时传入了OpenID参数时，该参数有效，默认值为0，0代表非VIP，1代表是VIP）
            public string info = string.Empty;  //消息说明 返回为0时是成功，返回为非零时，表示存在错误
			public int waittotalsec=30; //系统繁忙的最大等待时间
            public int reqintervalsec=5;//轮询时长       
        }
        #endregion
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";
            String postUrl = string.Empty;
            String postStr = string.Empty;
            String sResJson = string.Empty;
            bool bLog = false;
            string replyContent = string.Empty;
            int apiStatus =0;
            try
            {
                string strInterface = context.Request.Url.Query;
                // The query string, including its leading "?", is appended as is, so the upstream
                // handler sees the same service and parameters.
                postUrl = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WXHandler.ashx" + strInterface;
                postStr = CommonFunction.Get_POST_Str(context);
                // This unwraps JSON that was sent as an escaped string. For example,
                // {"data":"{\"a\":1}"} becomes {"data":"{"a":1}"}, then {"data":{"a":1}"}, then
                // {"data":{"a":1}} as the three replacements run in this order.
                postStr = postStr.Replace("\\\"", "\"").Replace("\"{", "{").Replace("}\"", "}");

                if (context.Request.HttpMethod == "POST")
                {
                    String counterType="";
                    if(hasPageCounter(strInterface,out counterType))
                    {
                        // The counter path returns 0 for success, 1 for failure and 3 when the
                        // counter limit is exceeded, and bLog is true only for 0.
                        apiStatus=SendHttpPostRequestCounter(counterType,postUrl, postStr, out sResJson,out replyContent);
                        bLog=apiStatus==0;
                    }else 
                    {
                        bLog = CommonFunction.SendHttpPostRequest(ref replyContent, postUrl, postStr, ref sResJson);
                    }
                    // A busy refusal keeps its own message. Any other failure is logged with the
                    // URL and body, and the upstream error text is then replaced by a generic
                    // retry message before it reaches the client.
                    if (!bLog&&apiStatus!=3)
                    {
                        CommonFunction.InterfaceLog.Error("WeChatInterface-Request.ERROR", postUrl, postStr, "ERROR", replyContent);
                        replyContent = "服务调用繁忙，请稍后重试";
                    }
                }
                else
                {
                    replyContent = "非法请求";
                }
            }
            catch (Exception ex)
            {
                bLog = false;                
                replyContent = "服务调用繁忙，请稍后重试";
                CommonFunction.InterfaceLog.Error("WeChatInterface-Request.Exception", postUrl, postStr, "Exception", ex.Message);
            }
            if (!bLog)
            {
                CrmAppInterface endInfo = new CrmAppInterface();
                // apiStatus is 3 only for a counter refusal. Every other failure is reported as 1,
                // including the plain forwarding path, where apiStatus stays 0.
                endInfo.apiStatus = apiStatus==3?3:1;
                endInfo.info = replyContent;
                if(endInfo.apiStatus == 3){
                    BaseConfigurationInfo configInfo=new BaseConfigurationInfo();
                    // In the busy case, the wait and polling intervals are read from
                    // BaseConfigurationInfo, replacing the 30 and 5 second defaults, and the info
                    // text becomes a crowd-limit message.
                    endInfo.waittotalsec=Convert.ToInt32(configInfo.WaitTotalSec);
                    endInfo.reqintervalsec=Convert.ToInt32(configInfo.ReqIntervalSec);
                    endInfo.info="活动人数过多，请等待稍后重试。";
                }
                sResJson = JsonConvert.SerializeObject(endInfo);
            }
            // On success sResJson holds the upstream body; otherwise it holds the envelope
            // serialized above.
            context.Response.Write(sResJson);
        }

        public int SendHttpPostRequestCounter(String counterType,string url,string sReqData, out string sResponseData, out string msg)
        {
            // The status starts at 1, so any path that does not reach a successful post reports
            // failure.
            int apiStatus = 1;
            sResponseData = string.Empty;
            msg = string.Empty;
            int counterMax=0;
            try
            {
                bool sendPost=true;
                // A maximum of 0 or less turns the limit off: there is no increment, no check and
                // no decrement.
                counterMax=GetPageCounterMax(counterType);
                if(counterMax>0){
                    // With a maximum of 100 and 100 requests in flight, the next increment returns
                    // 101, which is over the limit, so that request is refused without posting.
                    // The finally block still decrements, bringing the count back to 100.
                    if(GetPageCounterInc(counterType)>counterMax){
                        apiStatus = 3;
                        msg="活动人数过多，请稍后重试";
                        sendPost=false;
                    }     
                }
                if(sendPost){
                    if (CommonFunction.SendHttpPostRequest(ref msg, url, sReqData, ref sResponseData))
		            {
		                apiStatus=0;
		            }
                }
            }
            catch (Exception ex)
            {
                apiStatus=1;
                msg = ex.Message;
                CommonFunction.InterfaceLog.Error("WeChatInterface-ERROR", url, sReqData, "SendHttpPostRequestCounter", ex.Message);
            }finally{
                // The decrement depends only on counterMax, so it balances the earlier increment
                // on success, on refusal and on an exception alike.
                if(counterMax>0){
                    GetPageCounterDec(counterType);
                }                 
            }
            return apiStatus;
        }
        //追加计数器
        public bool hasPageCounter(string interfaceParam,out string counterType){
            bool flag=false;
            counterType=string.Empty;
            // A null or empty query means no counter applies.
            if(string.IsNullOrEmpty(interfaceParam))
                return flag;
            //优惠券兑换
            Regex regexBuyCouponUnifiedorder = new Regex(@"\?service=WeChat.submitBuyCouponUnifiedorder",RegexOptions.IgnoreCase);
            //优惠券兑换
            Regex regexBuyCodeCouponUnifiedorder = new Regex(@"\?service=WeChat.submitBuyCodeCouponUnifiedorder",RegexOptions.IgnoreCase);
            // Both patterns start with "\?service=", and Url.Query begins with "?", so a service
            // is counted only when it is the first query parameter. Matching ignores case and any
            // text after the name, and both services share the single "coupon" counter.
            if(regexBuyCouponUnifiedorder.IsMatch(interfaceParam)||
                 regexBuyCodeCouponUnifiedorder.IsMatch(interfaceParam)){
                     flag=true;
                     counterType="coupon";
            }    
            return flag;
        }
        public int GetPageCounterMax(string counterType){
            int counterMax=0;
            try
            {
                BaseConfigurationInfo configInfo=new BaseConfigurationInfo();
                // counterType is not consulted; the limit always comes from CounterCoupon. A value
                // that fails conversion yields 0, which disables the limit.
                counterMax=Convert.ToInt32(configInfo.CounterCoupon);
            }
            catch 
            {
                counterMax=0;
            }
            return counterMax;
        }
        public int GetPageCounterInc(string counterType,int step=1)
        {
            // Both helpers act on the shared CommonFunction.clientCouponCounter regardless of
            // counterType, and pass back whatever its Inc and Dec calls return.
            return CommonFunction.clientCouponCounter.Inc(step);
        }
        public int GetPageCounterDec(string counterType,int step=1)
        {
            return CommonFunction.clientCouponCounter.Dec(step);
        }
        public bool GetPageStatus(String counterType)
        {
            bool flag=true;
            int counterMax=0;
            try
            {
                BaseConfigurationInfo configInfo=new BaseConfigurationInfo();
                counterMax=Convert.ToInt32(configInfo.CounterCoupon);
            }
            catch 
            {
                counterMax=0;
            }
            if(counterMax>0){                
                // This only probes the counter: it increments and immediately decrements, and
                // returns false when the incremented value exceeds the limit. No slot stays
                // reserved afterwards.
                if(CommonFunction.clientCouponCounter.Inc(1)>counterMax){
                    flag=false;
                }               
                CommonFunction.clientCouponCounter.Dec(1); 
                    
            }
            return flag;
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
