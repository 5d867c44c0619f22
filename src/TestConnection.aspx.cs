/*
 * Checks that this site can reach the LAN interface by sending a GET to its WXHandler.ashx, then
 * shows either the reply or the error text.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using WeChatProc;

namespace WeChatWeb
{
    public partial class TestConnection : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string msgStr = string.Empty;
            // The handler name is appended directly, so the setting must end with a path
            // separator.
            string requestStr = ConfigurationManager.AppSettings["lanInterfaceUrl"] + "WXHandler.ashx";
            string respStr = string.Empty;

            if(WeChatProc.CommonFunction.SendHttpGetRequest(ref msgStr, requestStr, ref respStr))
            {
                Response.Write(respStr);
                return;
            }
            Response.Write(msgStr);
        }
    }
}
