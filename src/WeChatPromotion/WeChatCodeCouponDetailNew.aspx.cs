/*
 * Code-behind for the WeChatCodeCouponDetailNew page, inheriting BasePage and declaring only the
 * form control and an empty Page_Load.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using WeChatProc;

namespace WeChatWeb.WeChatPromotion
{
    public class WeChatCodeCouponDetailNew : BasePage
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
