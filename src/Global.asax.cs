/*
 * Application hooks for the site. At start it initialises platform data with
 * WeChatPlatform.InitiateData and then calls WeChatBackgroundProc.WriteToLog("1"), which its
 * comment marks as starting automatic background processing. The other events are left empty.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;

namespace WeChatWeb
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(Object sender, EventArgs e)
        {
            //微信平台初始化
            WeChatProc.WeChatPlat.WeChatPlatform.InitiateData();
            WeChatProc.WeChatPlat.WeChatBackgroundProc.WriteToLog("1");//启动自动运行
        }

        protected void Application_End(Object sender, EventArgs e)
        {
        }

        protected void Application_BeginRequest(Object sender, EventArgs e)
        {
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {
        }

        protected void Session_End(Object sender, EventArgs e)
        {
        }
    }
}
