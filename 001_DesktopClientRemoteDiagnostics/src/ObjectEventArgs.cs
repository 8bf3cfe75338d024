using System;

namespace RemoteDiagnostics
{
    /// <summary>
    /// EventArgs that carry one object, e.g. the visitor a notification was about.
    /// </summary>
    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(object obj)
        {
            Object = obj;
        }

        public object Object { get; private set; }
    }
}
