namespace WeChatProc.CrmBaseClass
{
    /// <summary>
    /// The envelope of the CRM's requests and replies.
    /// </summary>
    public class CrmAppInterface
    {
        public int apiStatus;
        public int sysStatus;
        public int timestamp;
        public int isVip;
        public string info = string.Empty;
        public object data;
    }

    /// <summary>
    /// A request to the CRM on behalf of a WeChat user (firstId = unionid, secoundId = openid).
    /// </summary>
    public class AppHtml5Interface
    {
        public string firstId = string.Empty;
        public string secoundId = string.Empty;
        public int timestamp;
        public object data;
    }
}
