/*
 * Keeps an in-memory, newest-first list of log entries for one source. The public Add filters by
 * debug mode and Level, formats the text and hands a new DynamicLogItem to the private Add. That
 * method inserts the item on the UI thread, trims the list to Capacity and raises Added. Subscribe
 * chains logs through Added, and AsText renders the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using DesktopClient.Model;
using EventArgs = DesktopClient.Model.EventArgs<DesktopClient.Logic.DynamicLogItem>;

namespace DesktopClient.Logic
{
    public class DynamicLog
    {
        /// <summary>
        /// Minimum category kept; entries whose enum value is lower are dropped, so the enum order
        /// sets the severity order.
        /// </summary>
        public DynamicLogCategory Level;
        public string Source;
        private readonly ObservableCollection<DynamicLogItem> _items = new ObservableCollection<DynamicLogItem>();
        /// <summary>
        /// Each insert removes at most one old entry. Lowering Capacity below the current count
        /// therefore shrinks the list by only one entry per new item.
        /// </summary>
        public int Capacity = 1000;

        public DynamicLog(string source)
        {
            Source = source;
        }

        public ObservableCollection<DynamicLogItem> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), callers compiled without DEBUG skip the call entirely,
        /// arguments included.
        /// </summary>
        [Conditional("DEBUG")]
        public void Add(DynamicLogCategory category, string message, string description = "", params object[] args)
        {
            try
            {
                if (!App.Debug.DebugMode || category < Level)
                {
                    return;
                }

                // The description is used as a format string only when args are given. For
                // example, "id {0}" with args [5] becomes "id 5", while without args any braces
                // stay literal.
                if (args != null && args.Length > 0)
                {
                    description = String.Format(description, args);
                }

                var item = new DynamicLogItem(category, Source, message, description);
                Add(item);
            }
            catch (Exception ex)
            {
                // Failures such as a malformed format string are logged here and never reach the
                // caller.
                DesktopClient.Model.ExceptionManager.LogException(ex, "DynamicLog", "Dynamic log failed to add new item");
            }
        }

        /// <summary>
        /// The insert, the trim and the Added event all run inside the callback given to
        /// DoOnUIThreadAsync. For example, with Capacity 1000 the 1001st item makes the count 1001,
        /// and the oldest entry at the end is removed.
        /// </summary>
        private void Add(DynamicLogItem item)
        {
            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                Items.Insert(0, item);
                if (Items.Count > Capacity)
                {
                    Items.RemoveAt(Items.Count - 1);
                }
                // Raised after trimming, so handlers see the list already at or under Capacity.
                OnAdded(item);
            });
        }

        /// <summary>
        /// Shorthands for Add with a fixed category.
        /// </summary>
        [Conditional("DEBUG")]
        public void AddError(string message, string description = null, params object[] args) { Add(DynamicLogCategory.Error, message, description, args); }

        [Conditional("DEBUG")]
        public void AddWarning(string message, string description = null, params object[] args) { Add(DynamicLogCategory.Warning, message, description, args); }

        [Conditional("DEBUG")]
        public void AddInfo(string message, string description = null, params object[] args) { Add(DynamicLogCategory.Info, message, description, args); }

        [Conditional("DEBUG")]
        public void AddDebug(string message, string description = null, params object[] args) { Add(DynamicLogCategory.Debug, message, description, args); }

        [Conditional("DEBUG")]
        public void AddTrace(string message, string description = null, params object[] args) { Add(DynamicLogCategory.Trace, message, description, args); }

        protected void OnAdded(DynamicLogItem item)
        {
            // The local copy keeps the null check and the call on the same delegate, even if a
            // handler unsubscribes in between.
            var handler = Added;
            if (handler != null) handler(this, new EventArgs(item));
        }

        public event EventHandler<EventArgs> Added;

        [Conditional("DEBUG")]
        public void Subscribe(DynamicLog log)
        {
            // Forwarded items go to the private Add, so they skip this log's Level and DebugMode
            // checks and keep their original Source and Date. No unsubscribe is offered.
            log.Added += (s, e) => Add(e.Item);
        }

        public void Clear()
        {
            // Runs on the caller's thread, unlike inserts, which are queued to the UI thread.
            Items.Clear();
        }

        public string AsText()
        {
            var builder = new StringBuilder();
            foreach (var item in Items)
            {
                // Padding aligns the columns, for example "12:00:01.0000000\tChat<16
                // spaces>\tInfo<11 spaces>\tmsg\tdesc".
                builder.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}", item.FormattedDate, item.Source.PadRight(20), item.Category.ToString().PadRight(15), item.Message, item.Description));
            }
            return builder.ToString();
        }
    }
}
