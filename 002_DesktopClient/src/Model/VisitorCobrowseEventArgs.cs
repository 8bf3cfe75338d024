using System;

namespace DesktopClient.Model
{
    /// <summary>
    /// Cobrowse or mouse data the visitor's page sent, as received.
    /// </summary>
    public class VisitorCobrowseEventArgs : EventArgs
    {
        public VisitorCobrowseEventArgs(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }
    }
}
