/*
 * Formats each log call into one timestamped line and hands it to a DailyLogFileWriter, which
 * appends it to that day's file; Info and Error differ only in the level word.
 */
using System;
using System.Configuration;
using System.Text;
using BravaLia.Pub;

namespace BFLogFactory
{
    /// <summary>
    /// Writes one line a call (time, level, title, items) to the daily file "name" in the folder of setting log.path.
    /// </summary>
    public class LogWriter
    {
        private DailyLogFileWriter writer;

        public LogWriter(string name)
        {
            // A missing log.path setting passes null, and DailyLogFileWriter then falls back to a
            // "log" folder.
            writer = new DailyLogFileWriter(ConfigurationManager.AppSettings["log.path"], name);
        }

        public void Info(string title, params object[] items)
        {
            Write("INFO", title, items);
        }

        public void Error(string title, params object[] items)
        {
            Write("ERROR", title, items);
        }

        private void Write(string level, string title, object[] items)
        {
            DateTime now = DateTime.Now;
            StringBuilder line = new StringBuilder();
            line.Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ').Append(level).Append(' ').Append(title);
            // A null items array adds nothing; a null item still adds its " | " separator with an
            // empty field after it.
            foreach (object item in items ?? new object[0])
                line.Append(" | ").Append(item == null ? string.Empty : item.ToString());
            // The file date comes from the same now as the line's stamp, so a line and its file
            // never disagree across midnight.
            writer.Write(now.ToString("yyyy-MM-dd"), line.ToString());
        }
    }
}
