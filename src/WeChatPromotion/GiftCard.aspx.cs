/*
 * Code-behind for a BasePage page; Page_Load does nothing and only form1 is declared.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace WeChatWeb.WeChatPromotion
{
    public partial class GiftCard : BasePage
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
