// Stand-in for the Gibraltar (Loupe) logging agent's Log (it can't be had): it keeps the messages
// of the running session in memory, for Packager to write to a package file and LiveLogViewer to
// show. Write is the one way in for a logger.
using System;
using System.Collections.Generic;

namespace Gibraltar.Agent
{
    public enum LogMessageSeverity
    {
        Critical,
        Error,
        Warning,
        Information,
        Verbose
    }

    /// <summary>The session keeps every message at once, so both modes behave alike here.</summary>
    public enum LogWriteMode
    {
        Queued,
        WaitForCommit
    }

    public class LogMessage
    {
        public long Sequence { get; internal set; }
        public DateTime Timestamp { get; internal set; }
        public LogMessageSeverity Severity { get; internal set; }
        public string CategoryName { get; internal set; }
        public string Caption { get; internal set; }
        public string Description { get; internal set; }
        public string Details { get; internal set; }
        public string ExceptionText { get; internal set; }

        internal int Size
        {
            get
            {
                return Length(CategoryName) + Length(Caption) + Length(Description) + Length(Details) + Length(ExceptionText);
            }
        }

        private static int Length(string text)
        {
            return text == null ? 0 : text.Length;
        }
    }

    public static class Log
    {
        private static readonly object Sync = new object();
        private static readonly LinkedList<LogMessage> Messages = new LinkedList<LogMessage>();
        private static long _size;
        private static long _sequence;
        private static bool _started;

        [ThreadStatic]
        private static bool _notifying;

        internal static readonly AgentConfiguration Configuration = new AgentConfiguration();
        internal static readonly DateTime SessionStart = DateTime.Now;
        internal static string SessionReason;

        /// <summary>Raised once, by StartSession, so handlers can set the configuration.</summary>
        public static event EventHandler<LogInitializingEventArgs> Initializing;

        /// <summary>Every message written, on the writer's thread.</summary>
        internal static event Action<LogMessage> MessageWritten;

        /// <summary>
        /// Starts the session: raises Initializing and records the reason. Messages written before
        /// belong to the same session. Later calls do nothing.
        /// </summary>
        public static void StartSession(string reason)
        {
            lock (Sync)
            {
                if (_started)
                    return;
                _started = true;
            }
            var handler = Initializing;
            if (handler != null)
                handler(null, new LogInitializingEventArgs(Configuration));
            lock (Sync)
            {
                SessionReason = reason;
                Trim();
            }
        }

        /// <summary>
        /// Writes a message to the session. Exception and detailsXml may be null.
        /// </summary>
        public static void Write(LogMessageSeverity severity, Exception exception, string detailsXml, string category,
                                 string caption, string description)
        {
            var message = new LogMessage
            {
                Timestamp = DateTime.Now,
                Severity = severity,
                CategoryName = category,
                Caption = caption,
                Description = description,
                Details = detailsXml,
                ExceptionText = exception == null ? null : exception.ToString()
            };
            lock (Sync)
            {
                message.Sequence = ++_sequence;
                Messages.AddLast(message);
                _size += message.Size;
                Trim();
            }

            // A message logged while MessageWritten runs (say, a first-chance exception in a
            // viewer) is kept but raises no second MessageWritten on this thread.
            var written = MessageWritten;
            if (written != null && !_notifying)
            {
                _notifying = true;
                try
                {
                    written(message);
                }
                finally
                {
                    _notifying = false;
                }
            }
        }

        internal static LogMessage[] GetMessages()
        {
            lock (Sync)
            {
                var result = new LogMessage[Messages.Count];
                Messages.CopyTo(result, 0);
                return result;
            }
        }

        private static void Trim()
        {
            var limit = (long) Configuration.SessionFile.MaxFileSize * 1024 * 1024;
            if (limit <= 0)
                return;
            while (_size > limit && Messages.Count > 1)
            {
                _size -= Messages.First.Value.Size;
                Messages.RemoveFirst();
            }
        }
    }
}
