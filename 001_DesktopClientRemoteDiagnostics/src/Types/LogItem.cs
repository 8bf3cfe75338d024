using System;

namespace RemoteDiagnostics.Types
{
    /// <summary>
    /// Declared in rising severity, from Verbose = 0 to Critical = 4.
    /// </summary>
    public enum LogItemType
    {
        Verbose,
        Information,
        Warning,
        Error,
        Critical
    }

    public class LogItem
    {
        public string Message { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// The exception chain flattened to text, outermost first.
        /// </summary>
        public string Exception { get; set; }
        public LogItemType Type { get; set; }
        public DateTime Time { get; set; }
    }
}
