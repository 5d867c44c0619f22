/*
 * Serializable reply shape holding a code, a message and an arbitrary data object.
 */
using Newtonsoft.Json;
using System;
using System.Web;
using System.Web.SessionState;
using WeChatProc;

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
