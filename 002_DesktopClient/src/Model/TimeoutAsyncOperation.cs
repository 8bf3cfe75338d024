using System;

namespace DesktopClient.Model
{
    /// <summary>
    /// Handle of an action scheduled by Utils.SetTimeout; Cancel stops it if it has not run yet.
    /// </summary>
    public class TimeoutAsyncOperation
    {
        private readonly Action _cancel;

        public TimeoutAsyncOperation(Action cancel)
        {
            _cancel = cancel;
        }

        public void Cancel()
        {
            _cancel();
        }
    }
}
