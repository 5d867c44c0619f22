using BillMachineMThd.WXYHQMThd;
using BillMachineMThd.WXYHQMThd.WXYHKProc;
using cyBillMachinePursache.WXWebInterface;
using cyVOPublic.Public;
using cyWebProcurementProc;
using cyWebProcurementPublic;
using cyWebProcurementPublic.Public;
using cyWebPurchasePublic;
using EnctryptyLogin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using WeChatPageCommon;
using WeChatProc;
using WeChatProc.CouponsProc;
using WZCustomControl;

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
