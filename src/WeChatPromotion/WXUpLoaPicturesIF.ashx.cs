using BravaLia.UploadFile;
using cyVOPublic.Public;
using cyWebProcurementPublic;
using Newtonsoft.Json;
using System;
using System.Web;
using System.Web.SessionState;
using WeChatWeb.OfflineLogin;
using WeChatProc;
using BravaLia.UploadFile;

namespace WeChatWeb.WeChatPromotion
{
    [Serializable]
    public class WxUpLoaPicturesResult
    {
        public string code;
        public string msg;
        public object data;
    }
}
