/*
 * Saves one uploaded image under an HYID-prefixed, time-stamped name in the point folder and
 * writes a smaller JPEG copy to point2. It replies with the copy's URL, built from the
 * PicturePointIP setting. ProcessRequest checks the name and extension and stores the original,
 * then calls getThumImage. getThumImage shrinks the image by an integer divisor and re-encodes it
 * at a given JPEG quality, using the encoder that GetEncoderInfo finds. Every failure path replies
 * with the same error text, and a failed compression also removes the placeholder copy.
 */
using System;
using System.Web;
using System.IO;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;

namespace WeChatWeb.WeChatPromotion
{
    /// <summary>
    /// UpLoaPictures 的摘要说明
    /// </summary>
    public class UpLoaPictures : IHttpHandler
    {
        /// <summary>
        /// Returns whole seconds since 1970-01-01 UTC. The epoch is shifted to local time so it can
        /// be subtracted from a local time. For example, on a UTC+8 clock startTime is 1970-01-01
        /// 08:00, and the cast drops the fractional seconds.
        /// </summary>
        private int ConvertDateTimeInt(DateTime time)
        {
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return (int)(time - startTime).TotalSeconds;
        }
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // Only this second assignment takes effect, so replies go out as HTML text.
            context.Response.ContentType = "text/html; charset=utf-8";

            // HYID must be present in the query string; it is trimmed and becomes the start of the
            // file name.
            String HYID = context.Request.QueryString["HYID"].ToString().Trim();//会员ID
            String nameSuffix = "Jifen";//文件名
            // Only the first posted file is handled, and at least one file must be posted.
            HttpPostedFile httpPost = context.Request.Files[0];
            var wordpath = context.Server.MapPath("~"); 
            // The original goes under point and the compressed copy under point2, both in the
            // application root.
            var savepath = wordpath + "/point/";
            var savepath2 = wordpath + "/point2/";

            // A missing or empty upload ends the request with an empty reply.
            if (httpPost != null && httpPost.ContentLength > 0)
            {
                //创建文件目录
                int start = httpPost.FileName.LastIndexOf(".");
                // The extension keeps its dot and original case, taken from the last dot. For
                // example, "a.b.PNG" gives ".PNG", and a name with no dot gives "".
                string extension = start < 0 ? "" : httpPost.FileName.Substring(start, httpPost.FileName.Length - start);
                // Name is HYID, then Unix seconds, then "Jifen", then the extension. For example,
                // HYID 42 at second 5000 gives "425000Jifen.PNG", so two uploads by one member in
                // the same second share a name.
                string name = HYID + ConvertDateTimeInt(DateTime.Now) + nameSuffix + extension;
                // Rejects names with characters that are invalid in file names, which includes
                // path separators coming from HYID, and extensions that no installed decoder
                // lists.
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !IsImageExtension(extension))
                {
                    context.Response.Write("本地文件上传报错！");
                    return;
                }
                string savepathString = savepath + name;
                string savepathString2 = savepath2 + name;
                try
                {

                    if (!Directory.Exists(savepath))
                    {
                        Directory.CreateDirectory(savepath);
                    }
                    // A file already saved under the same name is replaced.
                    if (File.Exists(savepathString))
                    {
                        File.Delete(savepathString);
                    }
                    httpPost.SaveAs(savepathString);
                }
                catch (Exception)
                {
                    // Any failure creating the folder, deleting or saving the original ends here
                    // with the error text.
                    context.Response.Write("本地文件上传报错！");
                    return;
                }
                if (!Directory.Exists(savepath2))
                {
                    Directory.CreateDirectory(savepath2);
                }
                // The point2 target is always left as a fresh empty file before compression, so a
                // failed compression has a placeholder to delete.
                if (!File.Exists(savepathString2))
                {
                    File.Create(savepathString2).Close();
                }
                else
                {
                    File.Delete(savepathString2);
                    File.Create(savepathString2).Close();
                }

                // For example, a 900x600 original becomes a 300x200 JPEG that overwrites the
                // placeholder.
                if (!getThumImage(savepathString, 18, 3, savepathString2))//图片压缩，压缩质量18，缩小倍数3
                {
                    File.Delete(savepathString2);
                    context.Response.Write("本地文件上传报错！");
                    return;
                }

                // The reply is the setting plus "/point2/" plus the name, so it points at the
                // compressed copy, never at the original.
                string picTrunkUrl = ConfigurationManager.AppSettings["PicturePointIP"];
                {
                    context.Response.Write(picTrunkUrl + "/point2/" + name);
                }
                
                return;
            }
            
        }

        #region 图片压缩
        /// <summary>
        /// Returns true only after the scaled JPEG is saved to outputFile. Any exception along the
        /// way returns false. Both bitmaps are disposed in finally either way.
        /// </summary>
        public static bool getThumImage(string sourceFile, long quality, int multiple, string outputFile)
        {
            Bitmap yuantu = null;
            Bitmap sIcon1 = null;
            try
            {
                yuantu = new Bitmap(sourceFile);
                // If no encoder reports image/jpeg, CodecInfo is null, the Save call below fails
                // and the method returns false.
                ImageCodecInfo CodecInfo = GetEncoderInfo("image/jpeg");
                Encoder myEncoder = Encoder.Quality;
                EncoderParameters myEncoderParameters = new EncoderParameters(1);
                // quality (0~100, higher is better) is a long, so this picks the long constructor,
                // which is the type the Quality parameter takes.
                EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, quality);
                myEncoderParameters.Param[0] = myEncoderParameter;

                // Floats keep the fraction for drawing, while the bitmap size is truncated. For
                // example, 1000/3 gives a 333-pixel bitmap drawn 333.33 wide, and a 2-pixel width
                // with multiple 3 gives width 0, which throws and returns false.
                float width = yuantu.Width;
                float height = yuantu.Height;

                sIcon1 = new Bitmap((int)(width / multiple), (int)(height / multiple));
                Graphics sg = Graphics.FromImage(sIcon1);
                sg.DrawImage(yuantu, 0, 0, width / multiple, height / multiple);
                sg.Dispose();
                sIcon1.Save(outputFile, CodecInfo, myEncoderParameters);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (yuantu != null)
                {
                    yuantu.Dispose();
                }
                if (sIcon1 != null)
                {
                    sIcon1.Dispose();
                }
            }
        }
        /// <summary>
        /// An empty extension is accepted. Otherwise each decoder's list, such as "*.JPG;*.JPEG",
        /// is split on ';', trimmed and stripped of '*', and compared to the extension ignoring
        /// case. For example, ".jpeg" matches ".JPEG".
        /// </summary>
        private static bool IsImageExtension(string extension)
        {
            if (extension.Length == 0)
            {
                return true;
            }
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
            {
                if (codec.FilenameExtension == null)
                {
                    continue;
                }
                foreach (string pattern in codec.FilenameExtension.Split(';'))
                {
                    if (string.Equals(pattern.Trim().TrimStart('*'), extension, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Linear search for the first encoder whose MIME type matches exactly, case included;
        /// returns null when none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Returning false means ASP.NET does not pool this handler instance between requests.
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
