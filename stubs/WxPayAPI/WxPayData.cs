// Stands in for the WxPayData class of WeChat Pay's SDK: only what this site calls of it, written
// from its callers (WeChatPayCodeInformation reads a pay notice and checks its sign with it;
// WeChatPayProc builds and signs its requests with it).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace WxPayAPI
{
    /// <summary>
    /// WeChat Pay's parameters: a name → value table kept sorted by name (ordinal), as WeChat signs them.
    /// </summary>
    public class WxPayData
    {
        private SortedDictionary<string, string> m_values = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public void SetValue(string key, object value)
        {
            m_values[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// The value of the name, or string.Empty when it is not set.
        /// </summary>
        public string GetValue(string key)
        {
            string value;
            return m_values.TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>
        /// &lt;xml&gt;&lt;name&gt;value&lt;/name&gt;…&lt;/xml&gt;, values escaped as XML text.
        /// </summary>
        public string ToXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("xml");
            foreach (KeyValuePair<string, string> pair in m_values)
                root.AppendChild(doc.CreateElement(pair.Key)).InnerText = pair.Value;
            return root.OuterXml;
        }

        /// <summary>
        /// Adds the children of the &lt;xml&gt; root as names with their text. Throws XmlException
        /// on text that is not XML. The sign is not checked here: callers check it themselves.
        /// </summary>
        public void FromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                    m_values[node.Name] = node.InnerText;
            }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(m_values);
        }

        /// <summary>
        /// WeChat Pay's MD5 sign: the non-empty values but sign as k=v joined by &amp; in name order,
        /// then &amp;key= and setting KEY; the MD5 of that (UTF-8) in uppercase hex.
        /// </summary>
        public string MakeSign()
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in m_values)
            {
                if (pair.Key != "sign" && pair.Value.Length > 0)
                    text.Append(pair.Key).Append('=').Append(pair.Value).Append('&');
            }
            text.Append("key=").Append(ConfigurationManager.AppSettings["KEY"]);
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
    }
}
