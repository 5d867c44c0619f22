/*
 * On every load, copies the "str" query-string value into the public couponList field; it is null
 * when the parameter is absent.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace WeChatWeb.WeChatPromotion
{
    public partial class getCouponsInfo : BasePage
    {
        protected HtmlForm form1;

        public string couponList = "";
        protected void Page_Load(object sender, EventArgs e)
        {
            couponList = Request.QueryString["str"];
        }
    }
}
