/*
 * Page class deriving from BasePage; its Page_Load is empty and adds no logic.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace WeChatWeb.WeChatMallIntroduction
{
    public partial class LicenseCheckVIPNew : BasePage
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
