using System.Collections.Generic;

namespace WeChatProc
{
    /// <summary>
    /// The users let in while the site is in test mode (WeChatData/ListOfWhiteListPersonnel.TXT).
    /// </summary>
    public class WeChatWhileList
    {
        public class Personnel
        {
            public string openid = string.Empty;
        }

        public List<Personnel> White = new List<Personnel>();
    }
}
