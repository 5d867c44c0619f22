/*
 * Code-behind for the code-coupon list page, with head and form controls and an empty Page_Load.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace WeChatWeb.WeChatPromotion
{
    public class WeChatCodeCouponList : BasePage
    {
        protected HtmlHead Head1;
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
