/*
 * Code-behind for a page derived from BasePage whose Page_Load is empty, so it adds no load-time
 * behaviour of its own.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WeChatWeb.WeChatMallIntroduction
{
    using System;
    using System.Web;
    using WeChatWeb;
    using System.Xml.Xsl;
    using System.Data.SqlClient;
   
    public partial class Underground : BasePage
    {
      
        protected void Page_Load(object sender, EventArgs e)
        {
         

        }
    }
}
