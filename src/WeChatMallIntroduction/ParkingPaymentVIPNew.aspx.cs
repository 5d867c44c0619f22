/*
 * Page class on BasePage with an empty Page_Load, so a request runs no code of its own.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Services;
using System.Web.Script.Serialization;
using WeChatProc;
using WeChatWeb.WeChatPromotion;
using BravaLia.Pub;

namespace WeChatWeb.WeChatMallIntroduction
{
    public partial class ParkingPaymentVIPNew : BasePage
    {
        /// <summary>
        /// HtmlForm field that ASP.NET binds to the page's server form with id form1.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
