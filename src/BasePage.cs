/*
 * Base class for pages. On every load it copies title and contact settings into public fields for
 * markup, resolves the visitor's identity through WeChatOAuth2.ZPageCallbackNew, and registers a
 * startup script holding the visitor ids and configuration values. When the Test setting is true,
 * visitors whose openid is not in a whitelist file are redirected to WeChatUpdate.aspx. Page
 * errors are logged through one LogWriter shared by all pages and then cleared.
 */
using System;
using System.Web;
using System.Web.UI;
using BFLogFactory;
using System.Configuration;
using WeChatWeb;

/// <summary>
/// 页面基类,所有的页面派生自此页面
/// </summary>
public class BasePage : Page
{
    //日志组件
    private static LogWriter _log = new LogWriter("UiPage");

    /// <summary>
    /// Public fields filled in BasePage_Load for derived pages and their markup to read.
    /// </summary>
    public string V_ZYTIT;
    public string V_Phone;
    public string V_PhoneTime;
    public string V_ParkTIT;
    public string V_PublicId;

    public LogWriter bfLog
    {
        get
        {
           if (_log == null)
            {
                _log = new LogWriter("UiPage");
            }
           return _log;
        }
    }

    /// <summary>
    /// 构造方法，实现页面的异常处理 和 页面的初始化
    /// </summary>
    public BasePage()
    {
        // Handlers are attached in the constructor, so every derived page gets error logging and
        // the login step without calling base code.
        this.Error += new EventHandler(BasePage_Error);
        this.Load += new System.EventHandler(BasePage_Load);
    }

    public void OutParameter( System.Web.UI.Page page,WeChatProc.WeChatOAuth2.ZReturnOpenId interf_in)
    {
        BaseConfigurationInfo K = new BaseConfigurationInfo(); 
        string Outval;
        // Example: unionid "u1" and openid "o1" give var firstId='u1',secoundId='o1' followed by
        // the comma-led configuration fragment, forming one var statement.
        Outval = "var firstId='" + interf_in.unionid + "',secoundId='" + interf_in.openid + "'" + K.PageBaseScriptStrs;
        
        // Because of the fixed key BasePageScript, a second registration with this type on the
        // same page is ignored; true makes ASP.NET add the script tags.
        page.ClientScript.RegisterStartupScript(this.GetType(), "BasePageScript", Outval, true);
    }

    private void BasePage_Load(object sender, EventArgs e)
    {
        BaseConfigurationInfo Z = new BaseConfigurationInfo();

        V_ZYTIT =  Z.Title;
        V_PublicId = Z.PublicId;

        // Any other PublicId value leaves V_ParkTIT null.
        if (V_PublicId == "2")
        {
            V_ParkTIT = "锦程汇";
        }
        else if (V_PublicId=="1")
        {
            V_ParkTIT= "云杉园";
        }
        else if (V_PublicId == "3")
        {
            V_ParkTIT = "卖场";
        } 
        V_Phone = "<a href=\"tel:" + Z.CustomPhone + "\">" + Z.CustomPhone + "</a>";
        V_PhoneTime = Z.CustomTime;

        WeChatLogin();
    }
    private void WeChatLogin()
    {
        WeChatProc.WeChatOAuth2 INF = new WeChatProc.WeChatOAuth2();
        WeChatProc.WeChatOAuth2.ZReturnOpenId RetOpenid = new WeChatProc.WeChatOAuth2.ZReturnOpenId();
        string Page_url = System.Web.HttpContext.Current.Request.Url.AbsoluteUri.ToString();
        string erro = string.Empty;
        // When the callback returns false, the method stops before the script is registered, so
        // the page gets no firstId or configuration variables; the error is logged only when text
        // came back.
        if (!INF.ZPageCallbackNew(this.Page, Page_url, ref RetOpenid,ref erro))
        {
            if (!string.IsNullOrEmpty(erro))
            {
               bfLog.Error("WeChatLogin-ZPageCallback-error," + erro);
            }
            return;
        }
        OutParameter(this.Page, RetOpenid);

        // Convert.ToBoolean returns false for a missing key, so the whitelist check runs only when
        // Test is set to true; text that is not a boolean throws FormatException.
        if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Test"]) == true)
        {
           BravaLia.Pub.LogFileReader LR = new BravaLia.Pub.LogFileReader();
           string path1 = System.Web.HttpContext.Current.Server.MapPath("/WeChatData/");
           string alllogstring = LR.readFilestr_GB2312(path1 + "ListOfWhiteListPersonnel.TXT");
           bool ret = false;
           if (alllogstring.Length > 0)
           {
               WeChatProc.WeChatWhileList obj = new WeChatProc.WeChatWhileList();
               obj = Newtonsoft.Json.JsonConvert.DeserializeObject<WeChatProc.WeChatWhileList>(alllogstring);
               for (int i = 0; i <= obj.White.Count - 1; i++)
               {
                   if (obj.White[i].openid == RetOpenid.openid)
                   {
                       ret = true;
                       break;
                   }
               } 
            }
           if (ret == false)
           {
               // Passing false keeps the request running, so the rest of the page lifecycle still
               // executes before the redirect is sent.
               Response.Redirect("~/WeChatUpdate.aspx", false);
           }
        }
    }
       
    public bool isWeiXinBrowser(System.Web.UI.Page  page)
    {
        if (page.Request != null && page.Request.UserAgent != null && page.Request.UserAgent.ToLower().Contains("micromessenger"))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// 错误处理的方法
    /// </summary>
    private void BasePage_Error(object sender, EventArgs e)
    {
        Exception exc = Server.GetLastError();
        bfLog.Error("BasePage_Error：", exc);
        // Clearing the error stops ASP.NET from showing its own error page after the exception is
        // logged.
        Server.ClearError();
    }
    public static void  WriteErrorLog(string sb)
    {
        DateTime endtime = DateTime.Now;
        BravaLia.Pub.DailyLogFileWriter dl_log = new BravaLia.Pub.DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], "errorlog");
        dl_log.Write(endtime.ToString("yyyy-MM-dd"), sb ?? "");
        dl_log.Close();
    }

    public string GetRequestParam(string keyName)
    {
        string keyValue = string.Empty;
        if (this.Page.Request[keyName] != null)
        {
            keyValue = this.Page.Request[keyName].ToString();
        }
        return keyValue;
    }
}
