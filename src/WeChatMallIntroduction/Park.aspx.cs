/*
 * Page class deriving from BasePage with an empty Page_Load, so it adds no server-side work per
 * request.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;

namespace WeChatWeb.WeChatMallIntroduction
{
    public partial class Park : BasePage
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }




    }
}
