/*
 * Helpers shared by the logging code: a writer that appends lines to one file per day, a reader
 * for GB2312 text files, and small XmlDocument helpers that read a child's text, set an attribute
 * and append a child with text.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace BravaLia.Pub
{
    /// <summary>
    /// Appends text to the daily log file dir/name_date.log (UTF-8); a relative dir is taken from the site root.
    /// </summary>
    public class DailyLogFileWriter
    {
        /// <summary>
        /// Static, so every writer in the process takes the same lock and no two appends
        /// interleave, even from writers on different files.
        /// </summary>
        private static readonly object fileLock = new object();
        private string dir = string.Empty;
        private string name = string.Empty;

        public DailyLogFileWriter(string dir, string name)
        {
            // A null dir becomes "log"; a rooted dir is kept as it is, since Path.Combine drops
            // the base folder for a rooted second path.
            this.dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dir ?? "log");
            this.name = name;
        }

        public void Write(string date, string text)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, name + "_" + date + ".log"), text + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Each Write opens and closes the file itself, so nothing is held between calls and there
        /// is nothing for this method to release.
        /// </summary>
        public void Close()
        {
        }
    }

    public class LogFileReader
    {
        /// <summary>
        /// The whole file read as GB2312; "" if it is missing.
        /// </summary>
        public string readFilestr_GB2312(string path)
        {
            if (!File.Exists(path))
                return string.Empty;
            return File.ReadAllText(path, Encoding.GetEncoding("GB2312"));
        }
    }

    public static class XmlUtils
    {
        public static void GetChildTextNodeValue(XmlElement parent, string name, ref string value)
        {
            XmlNode child = parent[name];
            // When no child has that name, value keeps what the caller passed in, so that value
            // acts as the default.
            if (child != null)
                value = child.InnerText;
        }

        public static void SetAttributeValue(XmlDocument doc, XmlNode node, string name, string value)
        {
            XmlAttribute attribute = doc.CreateAttribute(name);
            attribute.Value = value;
            // SetNamedItem replaces an existing attribute of the same name instead of adding a
            // second one.
            node.Attributes.SetNamedItem(attribute);
        }

        public static void AppendChildTextNode(XmlDocument doc, XmlNode parent, string name, string text)
        {
            XmlElement child = doc.CreateElement(name);
            child.InnerText = text;
            parent.AppendChild(child);
        }
    }
}
