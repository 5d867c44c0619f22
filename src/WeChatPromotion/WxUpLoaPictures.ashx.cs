/*
 * HTTP handler that takes a WeChat media id and a member id (hyid), downloads the image from the
 * WeChat media API, and saves it under point/. It then re-encodes the image as a JPEG copy under
 * point2/ and returns a public URL for that copy. ProcessRequest only accepts optype "wechatimg".
 * WeChatImageUpToFtp checks its inputs and gets an access token, SaveWxImage does the file work,
 * and getThumImage does the re-encoding. Every outcome is written as a JSON result with code "0"
 * for success or "1" for failure.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Configuration;
using System.Net;
using WeChatProc;
using System.Drawing;
using System.Drawing.Imaging;

namespace WeChatWeb.WeChatPromotion
{
    /// <summary>
    /// WxUpLoaPictures 的摘要说明
    /// </summary>
    public class WxUpLoaPictures : IHttpHandler
    {
        /// <summary>
        /// 时间转时间戳
        /// </summary>
        /// <returns></returns>
        private Int32 ConvertDateTimeInt(DateTime time)
        {
            // The epoch is treated as UTC and converted to local time, so subtracting it from
            // local Now gives Unix seconds, truncated to Int32. For example, at UTC+8, dStart is
            // 08:00 on the epoch day, so 08:01:40 that day gives 100.
            DateTime dStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (Int32)(time - dStart).TotalSeconds;
        }
        /// <summary>
        /// 上传图片
        /// </summary>
        /// <returns></returns>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // This second assignment replaces text/plain, so responses go out as UTF-8 HTML
            // carrying a JSON string.
            context.Response.ContentType = "text/html; charset=utf-8";
            string optype = string.Empty;
            if (HttpContext.Current.Request.Params["optype"] != null)
            {
                optype = HttpContext.Current.Request.Params["optype"].ToString().Trim();
            }
            // The comparison is exact and case-sensitive after trimming. Any other value, or a
            // missing optype, gets the code "1" rejection below.
            if (optype=="wechatimg")
            {//下载微信图片
                WeChatImageUpToFtp();
                return;
            }
            
            WxUpLoaPicturesResult result = new WxUpLoaPicturesResult();
            result.code = "1";
            result.msg = "非法请求";
            HttpContext.Current.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(result));
        }


        /// <summary>
        /// 下载微信图片到服务器
        /// </summary>
        public void WeChatImageUpToFtp()
        {
            string access_token = string.Empty;
            string mediaId = string.Empty;
            string newWxImgUrl = string.Empty;
            string strInfo = string.Empty;
            string hyid = string.Empty;
            
            WxUpLoaPicturesResult result = new WxUpLoaPicturesResult();
            result.code = "1";
            try
            {
                if (System.Web.HttpContext.Current.Request.Params["hyid"] != null)
                {
                     hyid = System.Web.HttpContext.Current.Request.Params["hyid"].ToString().Trim();
                }
                if (System.Web.HttpContext.Current.Request.Params["mediaid"] != null)
                {
                     mediaId = System.Web.HttpContext.Current.Request.Params["mediaid"].ToString().Trim();
                }
                // Both values are needed: hyid goes into the file name, and mediaId selects the
                // WeChat media. If either is missing, the handler responds and returns at once.
                if (string.IsNullOrEmpty(hyid) || string.IsNullOrEmpty(mediaId))
                {
                    result.msg = "图片处理失败，信息缺失。";
                    HttpContext.Current.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(result));
                    writeerrorlog("下载微信图片，信息缺失hyid,mediaId");
                    return;
                }
                // No download is tried without a non-empty token, because the media URL embeds it.
                Access_token accessToken = Access_token.GetAccess_token();
                if (accessToken == null || string.IsNullOrEmpty(accessToken.access_token))
                {
                    result.msg = "图片处理失败,微信参数失效。";
                    HttpContext.Current.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(result));
                    writeerrorlog("下载微信图片,信息缺失access_token，hyid=" + hyid + "; mediaid=" + mediaId);
                    return;
                }
                access_token = accessToken.access_token;

                // When SaveWxImage succeeds, data carries the public point2 URL. When it fails,
                // msg carries the user-facing reason that SaveWxImage set.
                if (SaveWxImage(hyid, mediaId, access_token, out newWxImgUrl, out strInfo))
                {
                    result.code = "0";
                    result.data = newWxImgUrl;
                }
                else
                {
                    result.msg = strInfo;

                }
                

            }
            catch (Exception)
            {
                // Any unexpected exception becomes a generic retry message, and the response is
                // written exactly once below.
                result.code = "1";
                result.msg = "服务器繁忙，请稍后重试。";
            }
            HttpContext.Current.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(result));
        }

        public bool SaveWxImage(string hyid, string mediaId, string access_token, out string httpImgUrl, out string msg)
        {
            bool bret = false;
            httpImgUrl = string.Empty;
            msg = string.Empty;
            //请求微信图片
            string mediaUrl = ConfigurationManager.AppSettings["wxApiUrl"] + "cgi-bin/media/get?access_token=" + access_token + "&media_id=" + mediaId;
            string nameSuffix = "Jifen";
            string rootPath = HttpContext.Current.Server.MapPath("~");
            string filePath = rootPath + "/point/";
            string zipfilePath = rootPath + "/point2/";
            string extension = ".jpg";
            System.Net.WebClient down = null;
            try
            {
                string timeNow = ConvertDateTimeInt(DateTime.Now) + "";
                // The file name is hyid, then Unix seconds, then "Jifen.jpg". For example, hyid
                // 123 at second 1000 gives 1231000Jifen.jpg. Two requests for the same hyid in the
                // same second share a name, so the later one replaces the earlier file.
                string fileName = hyid + timeNow + nameSuffix + extension;
                string savePath = filePath + fileName;
                string zipsavePath = zipfilePath + fileName;
                // Normal progress is also written to the error log, so that log records every
                // download attempt.
                writeerrorlog("下载微信图片-hyid=" + hyid + ";mediaId=" + mediaId + ";savePath=" + savePath);
                // hyid comes from the request, so both target paths are resolved and must stay
                // inside their folders. For example, a hyid of ../x resolves
                // point/../x1000Jifen.jpg to the site root, and the request is rejected before
                // anything is written.
                if (!IsUnderFolder(savePath, filePath) || !IsUnderFolder(zipsavePath, zipfilePath))
                {
                    writeerrorlog("下载微信图片保存路径无效-hyid=" + hyid + ";mediaId=" + mediaId);
                    msg = "服务器处理上传图片失败";
                    return false;
                }
                try
                {
                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }
                    if (File.Exists(savePath))
                    {
                        File.Delete(savePath);
                    }
                    // This sets the callback process-wide on ServicePointManager. It affects every
                    // HTTPS request in the AppDomain, not just this download.
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult); //验证服务器证书回调
                    down = new System.Net.WebClient();
                    // DownloadFile writes the response body straight to savePath. The WebClient is
                    // disposed in finally whether or not the download succeeds.
                    down.DownloadFile(mediaUrl, savePath);
                    bret = true;
                }
                catch (Exception ex)
                {
                    //没获取到图片保存到服务器
                    writeerrorlog("下载微信图片保存异常-hyid=" + hyid + ";mediaId=" + mediaId + "; Exception=" + ex.Message);
                    msg = "服务器获取上传图片失败";
                    bret = false;
                }
                finally
                {
                    if (down != null)
                    {
                        down.Dispose();
                    }
                }

                // A failed download stops here, and msg was already set in the catch.
                if (!bret)
                {
                    return bret;
                }
                if (!Directory.Exists(zipfilePath))
                {
                    Directory.CreateDirectory(zipfilePath);
                }
                // point2 ends up with a fresh empty file at zipsavePath, which getThumImage then
                // overwrites with the encoded image.
                if (!File.Exists(zipsavePath))
                {
                    File.Create(zipsavePath).Close();
                }
                else
                {
                    File.Delete(zipsavePath);
                    File.Create(zipsavePath).Close();
                }
                // Quality 100 and a multiple of 1 produce a same-size JPEG re-encode, not a
                // smaller thumbnail.
                long quality = 100;//质量
                float multiple = 1;// 值范围0-1，倍数小于1就是缩小（生成小图片），大于1就是放大（生成大图片）
                if (!getThumImage(savePath, quality, multiple, zipsavePath))
                {
                    // If encoding fails, the empty placeholder is deleted so no zero-length image
                    // stays in point2. The original in point/ is kept.
                    File.Delete(zipsavePath);
                    msg = "服务器处理上传图片失败";
                    return false;
                }

                string picTrunkUrl = ConfigurationManager.AppSettings["PicturePointIP"];
                // The URL points at the point2 copy, under the configured PicturePointIP base.
                httpImgUrl = picTrunkUrl + @"/point2/" + fileName + "";
            }
            catch (Exception ex)
            {
                //图片处理失败
                writeerrorlog("微信图片保存异常- hyid=" + hyid + ";mediaId=" + mediaId + " ;Exception=" + ex.Message);
                msg = "服务器处理上传图片失败";
                bret = false;
            }
            return bret;
        }

        /// <summary>
        /// 微信图片等比压缩
        /// </summary>
        /// <param name="sourceFile">原图地址</param>
        /// <param name="quality">质量,值越小，文件越小，失真越高</param>
        /// <param name="multiple">缩放倍数，0.8就是原图宽高的80%</param>
        /// <param name="outputFile">新图地址</param> 
        /// <returns></returns>
        public static bool getThumImage(String sourceFile, long quality, float multiple, String outputFile)
        {
            Bitmap image = null;
            Bitmap bitmap = null;
            try
            {
                // Loading the source bitmap throws if the file is missing or is not an image, and
                // the catch below turns that into false.
                image = new Bitmap(sourceFile);
                ImageCodecInfo myImageCodecInfo;
                Encoder myEncoder;
                EncoderParameter myEncoderParameter;
                EncoderParameters myEncoderParameters;

                myImageCodecInfo = GetEncoderInfo("image/jpeg");
                myEncoder = Encoder.Quality;
                myEncoderParameters = new EncoderParameters(1);
                // The Quality parameter takes a long. The JPEG encoder reads it as a 0 to 100
                // setting.
                myEncoderParameter = new EncoderParameter(myEncoder, quality);
                myEncoderParameters.Param[0] = myEncoderParameter;
                float width = image.Width;
                float height = image.Height;
                // The new size is the scaled float size truncated to int. For example, 1000x750 at
                // 0.8 becomes 800x600. A multiple that yields 0 throws and returns false.
                bitmap = new Bitmap((int)(width * multiple), (int)(height * multiple));
                Graphics g = Graphics.FromImage(bitmap);
                g.DrawImage(image, 0, 0, (width * multiple), (height * multiple));
                g.Dispose();
                bitmap.Save(outputFile, myImageCodecInfo, myEncoderParameters);
                return true;
            }
            catch
            {
                // Every failure, whether in loading, drawing or saving, is reported only as false,
                // with no exception details.
                return false;
            }
            finally
            {
                // Both bitmaps are disposed on every path. This releases the lock on the source
                // file so callers can delete or replace it.
                if (image != null)
                {
                    image.Dispose();
                }
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
            }
        }

        private static bool IsUnderFolder(string path, string folder)
        {
            string fullFolder = Path.GetFullPath(folder);
            // The trailing separator stops a sibling folder from matching by prefix. Without it,
            // C:\site\point would match C:\site\point2\a.jpg.
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }
            // Both paths go through GetFullPath, which resolves .. segments and mixed slashes
            // before the case-insensitive prefix test.
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int i;
            ImageCodecInfo[] encoders;
            // Linear search over the installed encoders for an exact MIME match. It returns null
            // if none matches.
            encoders = ImageCodecInfo.GetImageEncoders();
            for (i = 0; i < encoders.Length; ++i)
            {
                if (encoders[i].MimeType == mimeType)
                    return encoders[i];
            }
            return null;
        }
        /// <summary>
        /// 验证服务器证书
        /// </summary>
        /// <returns></returns>
        private static bool CheckValidationResult(object sender,
        System.Security.Cryptography.X509Certificates.X509Certificate certificate,
        System.Security.Cryptography.X509Certificates.X509Chain chain,
        System.Net.Security.SslPolicyErrors errors)
        {
            // The certificate is accepted only when the TLS check found no policy errors of any
            // kind.
            return errors == System.Net.Security.SslPolicyErrors.None; //只接受有效证书
        }



        /// <summary>
        /// 记录错误日志
        /// </summary>
        /// <param name="sb"></param>
        public static void writeerrorlog(string sb)
        {
            // Each entry is prefixed with the current time. Entries go under the log.imagePath
            // folder, in the errorlog file for today's yyyy-MM-dd.
            sb = "\r\n: log.imagePath-time:" + DateTime.Now + "\r\n:" + sb + "\r\n:";
            DateTime dtNow = DateTime.Now;
            BravaLia.Pub.DailyLogFileWriter _LogWriter = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.imagePath"], "errorlog");
            _LogWriter.Write(dtNow.ToString("yyyy-MM-dd"), sb == null ? "" : sb);
            _LogWriter.Close();
        }

        /// <summary>
        /// False gives each request its own handler instance.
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
