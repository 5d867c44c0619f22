/*
 * Relays a POST from a client page to a backend API and writes the backend's reply back unchanged.
 * ProcessRequest sets open CORS and no-cache headers. It builds the target address from the
 * appInterfaceUrl setting, this handler's name and the incoming query string. It then forwards the
 * form field json through CommonFunction.SendHttpPostRequest.
 */
using System;

using System.Web;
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
    /// AppHandler 的摘要说明
    /// </summary>
    public class AppHandler : IHttpHandler
    {
       public void ProcessRequest(HttpContext context)

        {
            
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                context.Response.ContentType = "text/json; charset=utf-8";
                context.Response.Buffer = true;
                context.Response.ExpiresAbsolute = System.DateTime.Now.AddDays(-1);
                context.Response.Expires = 0;
                context.Response.CacheControl = "no-cache";
                try
                {
                    string erro=string.Empty;
                    string jsonstring = context.Request.Form["json"];
                    string methodstr = context.Request.Url.Query;
                    // The query string keeps its leading '?', so a request to
                    // AppHandler.ashx?func=x goes to appInterfaceUrl + "AppHandler.ashx?func=x"
                    // with the same parameters.
                    string apiUrl = ConfigurationManager.AppSettings["appInterfaceUrl"] + "AppHandler.ashx" + methodstr;
                    string Post = WeChatProc.CommonFunction.Get_POST_Str(context).Replace("\\\"","\"");
                    Post = Post.Replace("\"{","{");
                    Post = Post.Replace("}\"", "}");

                    string responseFromServer = string.Empty;
                    bool flag = false;
                    if (context.Request.HttpMethod == "POST")
                    {
                        flag = WeChatProc.CommonFunction.SendHttpPostRequest(ref erro, apiUrl, jsonstring, ref responseFromServer);
                    }
                    // For any method other than POST, flag stays false and erro stays empty, so
                    // the reply is an empty body.
                    if (flag == false)
                    {
                        context.Response.Write(erro);
                    }
                    else
                    {
                        context.Response.Write(responseFromServer);
                    }
                   
                }
                catch (Exception)
                {
                    // Any exception only sets the status; nothing is logged.
                    context.Response.Status = "500 INTERNAL SERVER ERROR";
                }
            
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
