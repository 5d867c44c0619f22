/*
 * Code-behind deriving directly from System.Web.UI.Page; Page_Load is empty and only form1 is
 * declared.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace WeChatWeb
{
    public partial class WeChatUpdate : System.Web.UI.Page
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
