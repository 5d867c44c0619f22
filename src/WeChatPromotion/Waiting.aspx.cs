/*
 * Code-behind deriving straight from System.Web.UI.Page; Page_Load is empty and no controls are
 * declared.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WeChatWeb.WeChatPromotion
{
    public partial class Waiting : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
