/*
 * Proxies parking service calls. The POST body is Triple DES encrypted with the "ParkingKey"
 * setting and an IV built from today's yyyyMMdd date, then wrapped as {"data":"<Base64>"}. It is
 * posted to the "ParkingUrl" base plus a path chosen by the "service" request value. The upstream
 * response, or the error text from SendHttpPostRequestPark, is written back unchanged. Unknown
 * services get a 500 status and are not forwarded, and an exception sets a 500 status that carries
 * its message.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using WeChatProc;
using BravaLia.Pub;
using Newtonsoft.Json;


namespace WeChatWeb
{
    /// <summary>
    /// WeChatParkInterface 的摘要说明
    /// </summary>
    public class WeChatParkInterface : IHttpHandler
    {
        public class ErrMsg
        {
            public int errCode;
            public string errMessage = string.Empty;
            public object result;           
        }

        public void ProcessRequest(HttpContext context)
        {
            string strUrl = ConfigurationManager.AppSettings["ParkingUrl"];
            string strUserName = ConfigurationManager.AppSettings["ParkingUser"];
            string strPassword = ConfigurationManager.AppSettings["ParkingPsw"];
            string strParkCode = ConfigurationManager.AppSettings["ParkingCode"];
            string strHost = ConfigurationManager.AppSettings["ParkingHost"];

            //3des key
            string strkey = ConfigurationManager.AppSettings["ParkingKey"];

            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";
            ErrMsg xMsg = new ErrMsg();

            try
            {

                string errInfo = string.Empty;

                string serviceUrl = string.Empty;

                string sReqJson = CommonFunction.Get_POST_Str(context);
                // The IV changes daily, so the same body encrypted on two different days gives
                // different ciphertext.
                string strdate = getNeedDateString();
                
                // Encryption runs before the method is checked, so it happens on every request.
                // The key must encode to 16 or 24 GB2312 bytes; a missing key setting makes
                // GetBytes throw, and the catch then sets a 500 status.
                String enciphertext = DES3Encrypt(sReqJson, strkey, strdate);
                // Base64 uses only letters, digits, '+', '/' and '=', so it can sit inside the
                // JSON quotes without escaping.
                String reqJsonStr = "{\"data\":\"" + enciphertext + "\"}";

                String sResJson = string.Empty;

                bool bLog = false;


                if (context.Request.HttpMethod == "POST")
                {
                    string strInterface = context.Request["service"];

                    switch (strInterface)
                    {
                        // Each known service maps to a fixed path under ParkingUrl, beginning with
                        // either find/ or pay/. Names must match exactly, including case.
                        case "GetFreeSpaceNum": serviceUrl = strUrl + "find/GetFreeSpaceNum"; break;
                        case "GetReserveRoute": serviceUrl = strUrl + "find/GetReserveRoute"; break;
                        case "GetCarLocRoute": serviceUrl = strUrl + "find/GetCarLocRoute"; break;
                        case "GetCarLocInfo": serviceUrl = strUrl + "find/GetCarLocInfo"; break;
                        case "GetFuzzyCarInfo": serviceUrl = strUrl + "pay/GetFuzzyCarInfo"; break;
                        case "GetParkingPaymentInfo": serviceUrl = strUrl + "pay/GetParkingPaymentInfo"; break;
                        case "GetPayDetailInfo": serviceUrl = strUrl + "pay/GetPayDetailInfo"; break;
                        case "GetPaymentRecharge": serviceUrl = strUrl + "pay/GetPaymentRecharge"; break;
                        case "PayParkingFee": serviceUrl = strUrl + "pay/PayParkingFee"; break;

                        // An unknown or missing service leaves serviceUrl empty, so no post is
                        // made, and the empty errInfo is written under the 500 status.
                        default:
                            context.Response.Status = "500 INTERNAL SERVER ERROR";
                            break;
                    }

                    // bLog also stays false for a GET, which is answered with an empty body and
                    // the normal status.
                    if (!string.IsNullOrEmpty(serviceUrl))
                        bLog = WeChatProc.CommonFunction.SendHttpPostRequestPark(ref errInfo, serviceUrl, reqJsonStr, ref sResJson);
                }

                if (!bLog)
                {
                    context.Response.Write(errInfo);
                }
                else
                {
                    context.Response.Write(sResJson);
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to the status text.
                context.Response.Status = "500 INTERNAL SERVER ERROR" + ex.Message;
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The scheme matches WeChatCRMInterface: GB2312 bytes for key, IV and data, CBC mode with
        /// PKCS7 padding, and Base64 output.
        /// </summary>
        public static string DES3Encrypt(string data, string key, string iv)
        {
            System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
            des.Key = System.Text.Encoding.GetEncoding("GB2312").GetBytes(key);
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.PKCS7;
            des.IV = System.Text.Encoding.GetEncoding("GB2312").GetBytes(iv);
            System.Security.Cryptography.ICryptoTransform cryptoTransform = des.CreateEncryptor();
            byte[] rs = System.Text.Encoding.GetEncoding("GB2312").GetBytes(data);
            return Convert.ToBase64String(cryptoTransform.TransformFinalBlock(rs, 0, rs.Length));
        }

        /// <summary>
        /// Returns an empty string on any decoding or decryption failure instead of throwing.
        /// </summary>
        public static string DES3Decrypt(string data, string key, string iv)
        {
            System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
            des.Key = System.Text.Encoding.GetEncoding("GB2312").GetBytes(key);
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.PKCS7;
            des.IV = System.Text.Encoding.GetEncoding("GB2312").GetBytes(iv);
            System.Security.Cryptography.ICryptoTransform cryptoTransform = des.CreateDecryptor();
            string result = "";
            try
            {
                byte[] rs = Convert.FromBase64String(data);
                result = System.Text.Encoding.GetEncoding("GB2312").GetString(cryptoTransform.TransformFinalBlock(rs, 0, rs.Length));
            }
            catch (Exception)
            {
            }
            return result;
        }

        private static string getNeedDateString()
        {

            // The eight digits give an eight-byte IV, which matches the Triple DES block size.
            return System.DateTime.Now.ToString("yyyyMMdd");

        } 
    }

}
