// Stand-in for Gibraltar.Agent.Windows.LiveLogViewer of the Gibraltar (Loupe) agent (it can't be
// had): a WinForms control listing the session's messages as they are written. MessageFilter
// handlers may cancel a message so that it is not listed; Clear empties the list (the session
// keeps its messages).
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Gibraltar.Agent.Windows
{
    public class LogMessageFilterEventArgs : CancelEventArgs
    {
        public LogMessageFilterEventArgs(LogMessage message)
        {
            Message = message;
        }

        public LogMessage Message { get; private set; }
    }

    public class LiveLogViewer : UserControl
    {
        private const int MaxRows = 10000;

        private readonly ListView _list;
        private bool _shown;
        private long _listedOnShow;

        public event EventHandler<LogMessageFilterEventArgs> MessageFilter;

        public LiveLogViewer()
        {
            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            _list.Columns.Add("Time", 90);
            _list.Columns.Add("Severity", 80);
            _list.Columns.Add("Category", 160);
            _list.Columns.Add("Caption", 250);
            _list.Columns.Add("Description", 400);
            Controls.Add(_list);
            Log.MessageWritten += OnMessageWritten;
        }

        public void Clear()
        {
            _list.Items.Clear();
        }

        /// <summary>The messages written so far are listed once the control is shown, after its filters are set.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_shown)
                return;
            _shown = true;
            foreach (var message in Log.GetMessages())
            {
                Add(message);
                _listedOnShow = message.Sequence;
            }
        }

        private void OnMessageWritten(LogMessage message)
        {
            if (!IsHandleCreated || IsDisposed)
                return;
            try
            {
                BeginInvoke((Action) (() =>
                {
                    if (message.Sequence > _listedOnShow)
                        Add(message);
                }));
            }
            catch (InvalidOperationException)
            {
                // The handle went away between the check and the call.
            }
        }

        private void Add(LogMessage message)
        {
            var handler = MessageFilter;
            if (handler != null)
            {
                var args = new LogMessageFilterEventArgs(message);
                handler(this, args);
                if (args.Cancel)
                    return;
            }

            _list.Items.Add(new ListViewItem(new[]
            {
                message.Timestamp.ToString("HH:mm:ss.fff"), message.Severity.ToString(), message.CategoryName,
                message.Caption, message.Description
            }));
            if (_list.Items.Count > MaxRows)
                _list.Items.RemoveAt(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Log.MessageWritten -= OnMessageWritten;
            base.Dispose(disposing);
        }
    }
}
