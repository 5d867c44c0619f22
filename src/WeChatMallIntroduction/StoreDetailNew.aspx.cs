/*
 * Page class on BasePage whose Page_Load is empty, so a request to this page runs no page-specific
 * server logic.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
namespace WeChatWeb.WeChatMallIntroduction
{
    public partial class StoreDetailNew : BasePage
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
