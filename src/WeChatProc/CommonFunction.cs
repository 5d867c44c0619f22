/*
 * Shared plumbing for the WeChat code: plain HTTP requests through SendHttp, WeChat API calls that
 * parse the reply into a JObject, the two log writers, a thread-safe counter, and the signing and
 * AES encryption of messages exchanged with WeChat in safe mode. The request and API methods
 * report through a bool and a ref msg instead of throwing. DecryptMsg and EncryptMsg share
 * MsgSignature and MessageCipher, so both directions use the same token, key and IV from the
 * settings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using BFLogFactory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeChatProc
{
    public static class CommonFunction
    {
        /// <summary>
        /// CallWeChatApi writes its failed calls here; BfLog below receives the other errors logged
        /// in these files.
        /// </summary>
        public static LogWriter InterfaceLog = new LogWriter("InterfaceLog");
        public static LogWriter BfLog = new LogWriter("BfLog");
        public static PageCounter clientCouponCounter = new PageCounter();

        /// <summary>
        /// Visitors of the pages that are counted against a maximum.
        /// </summary>
        public class PageCounter
        {
            private int value;

            public int Inc(int step)
            {
                // Interlocked keeps concurrent Inc and Dec from losing updates; the result is the
                // value after the change, and no maximum is checked here.
                return Interlocked.Add(ref value, step);
            }

            public int Dec(int step)
            {
                return Interlocked.Add(ref value, -step);
            }
        }

        public static string Get_POST_Str(HttpContext context)
        {
            // Rewinds a stream that was already read, so the whole body comes back even after
            // something else consumed it.
            if (context.Request.InputStream.CanSeek)
                context.Request.InputStream.Position = 0;
            // The body is read as UTF-8 whatever charset the request declares; disposing the
            // reader also closes the input stream.
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool SendHttpPostRequest(ref string msg, string url, string data, ref string response)
        {
            return SendHttp(ref msg, "POST", url, Encoding.UTF8.GetBytes(data ?? string.Empty), null, ref response);
        }

        public static bool SendHttpPostRequestCRM(ref string msg, string url, string data, ref string response)
        {
            // Like SendHttpPostRequestPark below, this only forwards to SendHttpPostRequest: no
            // extra headers, encoding or certificate.
            return SendHttpPostRequest(ref msg, url, data, ref response);
        }

        public static bool SendHttpPostRequestPark(ref string msg, string url, string data, ref string response)
        {
            return SendHttpPostRequest(ref msg, url, data, ref response);
        }

        public static bool SendHttpGetRequest(ref string msg, string url, ref string response)
        {
            return SendHttp(ref msg, "GET", url, null, null, ref response);
        }

        /// <summary>
        /// One HTTP request (30 s): true with the reply text, else false with the error in msg.
        /// </summary>
        internal static bool SendHttp(ref string msg, string method, string url, byte[] body, string certificatePath, ref string response)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                // The certificate file is opened with the mch_id setting as its password.
                if (!string.IsNullOrEmpty(certificatePath))
                    request.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(certificatePath, ConfigurationManager.AppSettings["mch_id"]));
                if (body != null)
                {
                    // Every body goes out as a UTF-8 form post, even the JSON that CallWeChatApi
                    // sends.
                    request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                // GetResponse throws a WebException for a 4xx or 5xx status, so such a reply also
                // ends in the catch and returns false.
                using (HttpWebResponse reply = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(reply.GetResponseStream(), Encoding.UTF8))
                    response = reader.ReadToEnd();
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Calls the WeChat API at wxApiUrl + path (GET without a body, else POST of the body as JSON);
        /// false with msg set when the call fails or the reply carries an errcode other than 0.
        /// </summary>
        internal static bool CallWeChatApi(ref string msg, string path, object body, ref JObject reply)
        {
            // The path is appended as it is, so the wxApiUrl setting must end with "/", since none
            // of the paths in these files starts with one.
            string url = ConfigurationManager.AppSettings["wxApiUrl"] + path;
            string text = string.Empty;
            // A null body means GET; a string body is posted as it is, so prepared JSON such as a
            // menu is not encoded twice, and any other object is serialized by Json.NET.
            bool sent = body == null ? SendHttpGetRequest(ref msg, url, ref text)
                : SendHttpPostRequest(ref msg, url, body as string ?? JsonConvert.SerializeObject(body), ref text);
            if (!sent)
            {
                InterfaceLog.Error("CallWeChatApi", path, msg);
                return false;
            }
            try
            {
                reply = JObject.Parse(text);
            }
            catch (JsonException)
            {
                // A reply that is not JSON comes back whole as msg and, unlike the other failures,
                // is not logged.
                msg = text;
                return false;
            }
            // A missing errcode counts as success, since replies such as the token carry none;
            // reply keeps the parsed object even when false is returned, so a caller can still
            // read it.
            if (reply["errcode"] != null && (int)reply["errcode"] != 0)
            {
                msg = (string)reply["errmsg"];
                InterfaceLog.Error("CallWeChatApi", path, text);
                return false;
            }
            return true;
        }

        /// <summary>
        /// SHA-1 of the text (UTF-8), lowercase hex.
        /// </summary>
        public static string Get_SHA_Method1(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
            }
        }

        /// <summary>
        /// Checks and decrypts a message WeChat sent in safe mode; 0 or WeChat's error code.
        /// </summary>
        public static int DecryptMsg(string msgSignature, string timestamp, string nonce, string postData, ref string msg)
        {
            string encrypted;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(postData);
                // A missing Encrypt element throws here as well and so gives -40002, the same as
                // XML that does not parse.
                encrypted = doc.DocumentElement["Encrypt"].InnerText;
            }
            catch (Exception)
            {
                return -40002;
            }
            // Checked over the still-encrypted text before any decryption, so a message with a
            // wrong signature is never decrypted.
            if (MsgSignature(timestamp, nonce, encrypted) != msgSignature)
                return -40001;
            byte[] plain;
            try
            {
                using (ICryptoTransform decryptor = MessageCipher().CreateDecryptor())
                {
                    byte[] cipher = Convert.FromBase64String(encrypted);
                    plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                }
                // The last byte gives the pad length; a value outside 1 to 32 is taken as no
                // padding.
                int pad = plain[plain.Length - 1];
                if (pad < 1 || pad > 32)
                    pad = 0;
                // Bytes 0 to 15 are random, 16 to 19 the message length in big-endian order, then
                // the message, then the app id up to the padding; e.g. 64 bytes with length 10 and
                // last byte 14 put the message at bytes 20 to 29 and the app id at 30 to 49.
                int length = (plain[16] << 24) | (plain[17] << 16) | (plain[18] << 8) | plain[19];
                string appId = Encoding.UTF8.GetString(plain, 20 + length, plain.Length - pad - 20 - length);
                if (appId != ConfigurationManager.AppSettings["appId"])
                    return -40005;
                msg = Encoding.UTF8.GetString(plain, 20, length);
                return 0;
            }
            catch (Exception)
            {
                return -40007;
            }
        }

        /// <summary>
        /// Encrypts a reply to WeChat in safe mode into its XML frame; 0 or WeChat's error code.
        /// </summary>
        public static int EncryptMsg(string reply, string timestamp, string nonce, ref string encrypted)
        {
            string cipherText;
            try
            {
                byte[] message = Encoding.UTF8.GetBytes(reply ?? string.Empty);
                byte[] appId = Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["appId"]);
                byte[] random = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(random);
                // Example: a 5-byte reply and an 18-byte app id give length 43, 43 % 32 = 11, pad
                // 21 and a 64-byte plain text; a length already a multiple of 32 gets a whole
                // 32-byte pad.
                int length = 20 + message.Length + appId.Length;
                int pad = 32 - length % 32;
                byte[] plain = new byte[length + pad];
                Array.Copy(random, plain, 16);
                plain[16] = (byte)(message.Length >> 24);
                plain[17] = (byte)(message.Length >> 16);
                plain[18] = (byte)(message.Length >> 8);
                plain[19] = (byte)message.Length;
                Array.Copy(message, 0, plain, 20, message.Length);
                Array.Copy(appId, 0, plain, 20 + message.Length, appId.Length);
                for (int i = length; i < plain.Length; i++)
                    plain[i] = (byte)pad;
                using (ICryptoTransform encryptor = MessageCipher().CreateEncryptor())
                    cipherText = Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
            catch (Exception)
            {
                return -40006;
            }
            // The signature covers the Base64 cipher text, the same text DecryptMsg checks,
            // together with the caller's timestamp and nonce.
            encrypted = "<xml><Encrypt><![CDATA[" + cipherText + "]]></Encrypt><MsgSignature><![CDATA["
                + MsgSignature(timestamp, nonce, cipherText) + "]]></MsgSignature><TimeStamp>" + timestamp
                + "</TimeStamp><Nonce><![CDATA[" + nonce + "]]></Nonce></xml>";
            return 0;
        }

        private static string MsgSignature(string timestamp, string nonce, string encrypted)
        {
            string[] parts = { ConfigurationManager.AppSettings["token"], timestamp, nonce, encrypted };
            Array.Sort(parts, StringComparer.Ordinal);
            return Get_SHA_Method1(string.Concat(parts));
        }

        private static Aes MessageCipher()
        {
            // The setting holds 43 Base64 characters; with "=" added they decode to 32 bytes, the
            // 256-bit key.
            byte[] key = Convert.FromBase64String(ConfigurationManager.AppSettings["EncodingAESKey"] + "=");
            Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            // The cipher adds no padding, because EncryptMsg pads to 32-byte blocks itself and
            // DecryptMsg strips that padding.
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            aes.IV = key.Take(16).ToArray();
            return aes;
        }
    }
}
