/*
 * Code-behind deriving straight from System.Web.UI.Page with an empty Page_Load and no declared
 * controls.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WeChatWeb.WeChatVip
{
    public partial class newVadio : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
