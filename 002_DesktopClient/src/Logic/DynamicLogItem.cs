/*
 * An immutable log entry, stamped with the local time when it is constructed, plus display helpers
 * for its time text and its text colour.
 */
using System;
using System.Windows.Media;

namespace DesktopClient.Logic
{
    public class DynamicLogItem
    {
        public DynamicLogItem(DynamicLogCategory category, string source, string message, string description)
        {
            Message = message;
            Description = description;
            Category = category;
            Source = source;
            // The time is taken when the item is built, which is before the log queues the insert
            // onto the UI thread.
            Date = DateTime.Now;
        }

        public string Message { get; private set; }
        public string Description { get; private set; }
        public string Source { get; private set; }
        public DateTime Date { get; private set; }
        public DynamicLogCategory Category { get; private set; }

        public string FormattedDate
        {
            // Gives the time of day only, with seven fractional digits, such as
            // "14:03:07.1234567". The date is not included.
            get { return Date.ToString("HH:mm:ss.fffffff"); }
        }

        public Brush Foreground
        {
            get
            {
                // Each known category maps to its own brush, and any other value falls back to
                // black.
                switch (Category)
                {
                    case DynamicLogCategory.Debug:
                        return Brushes.DimGray;
                    case DynamicLogCategory.Trace:
                        return Brushes.DarkBlue;
                    case DynamicLogCategory.Info:
                        return Brushes.DarkGreen;
                    case DynamicLogCategory.Warning:
                        return Brushes.DarkOrange;
                    case DynamicLogCategory.Error:
                        return Brushes.DarkRed;
                    default:
                        return Brushes.Black;
                }
            }
        }
    }
}
