using System;
using System.Xml;

namespace WeChatProc.WeChatMsg
{
    /// <summary>
    /// Replies to the messages WeChat forwards from the account's followers.
    /// </summary>
    public static class WeChatInterface
    {
        /// <summary>
        /// "success" (received, no reply) for an event, "" for any other message, which the caller
        /// then hands on; a message that cannot be parsed sets err and gives "".
        /// </summary>
        public static string ReplyMsg(ref string err, string msgXml)
        {
            XmlElement message = Parse(ref err, msgXml);
            if (message == null)
                return string.Empty;
            return Text(message, "MsgType") == "event" ? "success" : string.Empty;
        }

        /// <summary>
        /// The reply that transfers the message to the account's customer service.
        /// </summary>
        public static string ReplyMsgToWeChatCustomer(ref string err, string msgXml)
        {
            XmlElement message = Parse(ref err, msgXml);
            if (message == null)
                return string.Empty;
            return "<xml><ToUserName><![CDATA[" + Text(message, "FromUserName") + "]]></ToUserName><FromUserName><![CDATA["
                + Text(message, "ToUserName") + "]]></FromUserName><CreateTime>" + WeChatApi.Timestamp()
                + "</CreateTime><MsgType><![CDATA[transfer_customer_service]]></MsgType></xml>";
        }

        private static XmlElement Parse(ref string err, string msgXml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(msgXml);
                return doc.DocumentElement;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return null;
            }
        }

        private static string Text(XmlElement message, string name)
        {
            XmlElement child = message[name];
            return child == null ? string.Empty : child.InnerText;
        }
    }
}
