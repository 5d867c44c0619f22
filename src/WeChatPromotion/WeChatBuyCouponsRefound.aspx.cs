using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using cyWebPurchasePublic;
using WeChatProc;
using cyWebPurchasePubMthd.WX;
using cyWebProcurementPublic;
using cyWebProcurementPublic.Public;
using cyBillMachinePursache.WXWebInterface;
using BillMachineMThd.WXYHQMThd;
using WZCustomControl;
using BillMachineMThd.WXYHQMThd.WXYHKProc;
using cyWebProcurementProc;
using cyWebProcurementPublic.Entity.YHQ;

namespace WeChatWeb.WeChatPromotion
{
    public class WeChatBuyCouponsRefound : BasePage
    {
        protected HtmlHead Head1;
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
