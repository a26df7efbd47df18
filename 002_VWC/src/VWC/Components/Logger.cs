/*
 * Appends timestamped lines to a log file under .\logs\. The file name is fixed at construction
 * from the current time to the second, so each Logger writes to its own file. LogError and
 * LogDebug prefix their lines with E and D.
 */
using System;
using System.IO;
using System.Threading;

namespace VWC.Components
{
    internal class Logger
    {
        System.Globalization.CultureInfo customCulture;
        private string filename;

        public Logger()
        {
            customCulture = (System.Globalization.CultureInfo)
            Thread.CurrentThread.CurrentCulture.Clone();
            customCulture.NumberFormat.NumberDecimalSeparator = ".";
            // Replaces the calling thread's culture, so numbers format with a dot decimal
            // separator everywhere on that thread, not only in this class.
            Thread.CurrentThread.CurrentCulture = customCulture;
            string path = ".\\logs\\";
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            filename = path + Helper.GetDateTimeString(DateTime.Now) + ".log";
        }

        public void LogText(string text, string texttype="")
        {
            string add_ms = DateTime.Now.Millisecond.ToString();
            // Left-pads the millisecond count to three digits: 5 becomes 005 and 45 becomes 045.
            if (add_ms.Length<2)
                add_ms = "00" + add_ms;
            else if (add_ms.Length < 3)
                add_ms = "0" + add_ms;

            string data = texttype + "[" + DateTime.Now.ToLongTimeString() + "." + add_ms + "] " + text + "\r\n";
            File.AppendAllText(filename, data);
        }

        public void LogError(string text)
        {
            LogText(text,"E");
        }

        public void LogDebug(string text)
        {
            LogText(text, "D");
        }
    }
}
