// Stand-in for the Gibraltar (Loupe) agent's Packager (it can't be had): it writes the running
// session's messages to a package file, as UTF-8 text: a header, then one line per message with
// its details and exception indented below it.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Gibraltar.Agent
{
    public enum SessionCriteria
    {
        ActiveSession
    }

    public class Packager : IDisposable
    {
        /// <summary>
        /// Writes the sessions that criteria selects to fullFileNamePath; ".glp" is added when the
        /// name has no extension. markAsRead has no effect: the stand-in keeps no sessions to mark.
        /// </summary>
        public void SendToFile(SessionCriteria criteria, bool markAsRead, string fullFileNamePath)
        {
            if (string.IsNullOrEmpty(Path.GetExtension(fullFileNamePath)))
                fullFileNamePath += ".glp";

            var publisher = Log.Configuration.Publisher;
            using (var writer = new StreamWriter(fullFileNamePath, false, new UTF8Encoding(false)))
            {
                writer.WriteLine("Product: " + publisher.ProductName);
                writer.WriteLine("Application: " + publisher.ApplicationName);
                writer.WriteLine("Session started: " + Format(Log.SessionStart) + " " + Log.SessionReason);
                writer.WriteLine();
                foreach (var message in Log.GetMessages())
                {
                    writer.WriteLine(string.Join("\t", Format(message.Timestamp), message.Severity, message.CategoryName,
                                                 message.Caption, message.Description));
                    WriteIndented(writer, message.Details);
                    WriteIndented(writer, message.ExceptionText);
                }
            }
        }

        private static string Format(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        private static void WriteIndented(TextWriter writer, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            foreach (var line in text.Split('\n'))
                writer.WriteLine("    " + line.TrimEnd('\r'));
        }

        public void Dispose()
        {
        }
    }
}
