using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using cyWebProcurementProc;
using WeChatProc;
using cyWebPurchasePublic;
using cyWebProcurementPublic;
using cyWebProcurementPublic.Entity.YHQ;
using cyWebProcurementPublic.Public;
using BillMachineMThd.WXYHQMThd;
using cyVOPublic.Public;
using BillMachineMThd.WXYHQMThd.WXYHKProc;
using cyBillMachinePursache.WXWebInterface;
using WZCustomControl;
using WeChatProc.CouponsProc;
using WeChatPageCommon;
using EnctryptyLogin;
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
