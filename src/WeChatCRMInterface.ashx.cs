/*
 * Relays a POST body unchanged to the URL in the "CRMUrl" app setting through
 * WeChatProc.CommonFunction.SendHttpPostRequestCRM. It then writes back either the CRM response or
 * the error text that the call returned. A GET, a missing setting or an exception means nothing is
 * forwarded. The class also holds Triple DES helpers that use GB2312 bytes, CBC mode and PKCS7
 * padding, plus a helper that returns today's date as yyyyMMdd.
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
    /// WeChatCRMInterface 的摘要说明
    /// </summary>
    public class WeChatCRMInterface : IHttpHandler
    {
        public class ErrMsg
        {
            public int errCode;
            public string errMessage = string.Empty;
            public object result;           
        }

        public void ProcessRequest(HttpContext context)
        {
            string strurl = ConfigurationManager.AppSettings["CRMUrl"];

            context.Response.ContentType = "application/json; charset=utf-8";
            context.Request.ContentType = "application/json; charset=utf-8";
            context.Response.Buffer = true;
            context.Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            context.Response.Expires = 0;
            context.Response.CacheControl = "no-cache";
            ErrMsg xMsg = new ErrMsg();

            try
            {

                String sResJson = string.Empty;
                string sReqJson = CommonFunction.Get_POST_Str(context);

                string strInfo = string.Empty;
                bool bLog = false;

                if (context.Request.HttpMethod == "GET")
                {

                }
                else if (context.Request.HttpMethod == "POST")
                {
                    // If the CRMUrl setting is missing, no request is sent and bLog stays false,
                    // so an empty strInfo is written.
                    if (strurl != null)
                        bLog = WeChatProc.CommonFunction.SendHttpPostRequestCRM( ref strInfo,strurl, sReqJson,ref sResJson );
                }

                // bLog is false for a GET, for a missing URL and for a failed call. Each of these
                // writes strInfo as the body, which is empty unless the send filled it.
                if (!bLog)
                {
                    context.Response.Write(strInfo);
                }
                else
                {

                    context.Response.Write(sResJson);
                }
            }
            catch (Exception)
            {
                context.Response.Status = "500 INTERNAL SERVER ERROR";
            }
        }

        public static string DES3Encrypt(string data, string key, string iv)  
        {  
            // Key and IV are the GB2312 bytes of the given strings. TripleDES accepts only 16- or
            // 24-byte keys and an 8-byte IV, so strings that encode to other lengths make the
            // setters throw.
            System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();  
            des.Key = System.Text.Encoding.GetEncoding("GB2312").GetBytes(key);  
            des.Mode = CipherMode.CBC;  
            des.Padding = PaddingMode.PKCS7;  
            des.IV = System.Text.Encoding.GetEncoding("GB2312").GetBytes(iv);  
            System.Security.Cryptography.ICryptoTransform cryptoTransform = des.CreateEncryptor();  
            byte[] rs = System.Text.Encoding.GetEncoding("GB2312").GetBytes(data);  
            // The result is the Base64 of the ciphertext. PKCS7 pads to the next multiple of 8
            // bytes, so 10 input bytes become 16 bytes of ciphertext and 24 Base64 characters.
            return Convert.ToBase64String(cryptoTransform.TransformFinalBlock(rs, 0, rs.Length));  
        }

        public static string DES3Decrypt(string data, string key, string iv)  
        {  
            System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();  
            des.Key = System.Text.Encoding.GetEncoding("GB2312").GetBytes(key);  
            des.Mode = CipherMode.CBC;  
            des.Padding = PaddingMode.PKCS7;  
            des.IV = System.Text.Encoding.GetEncoding("GB2312").GetBytes(iv);  
            System.Security.Cryptography.ICryptoTransform cryptoTransform = des.CreateDecryptor();  
            string result = "";  
            // Any failure, such as invalid Base64, a wrong key or bad padding, is swallowed, so an
            // empty returned string is how a failed decryption shows.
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

            // This always returns eight ASCII digits, which are eight bytes in GB2312, the IV
            // length Triple DES needs.
            return DateTime.Now.ToString("yyyyMMdd");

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
