/*
 * Code-behind for the code-coupon detail page; it declares the head and form controls and its
 * empty Page_Load adds no load-time behavior of its own.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using WeChatProc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace WeChatWeb.WeChatPromotion
{
    public class WeChatCodeCouponDetail : BasePage
    {
        protected HtmlHead Head1;
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
    }
}
