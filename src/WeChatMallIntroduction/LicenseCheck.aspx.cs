/*
 * Page class deriving from BasePage whose empty Page_Load adds no server-side request handling of
 * its own.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using BravaLia.Pub;


namespace WeChatWeb.WeChatMallIntroduction
{
    public partial class LicenseCheck : BasePage
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
