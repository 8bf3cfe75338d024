// Part of the stand-in for the Coversant SoapBox XMPP library: the IAsyncResult of
// SessionManager.BeginSend, which completes once (reply, timeout or failure) and then runs its
// callback on a pool thread.
using System;
using System.Threading;
using Coversant.SoapBox.Base;

namespace Coversant.SoapBox.Core
{
    internal sealed class PendingSend : IAsyncResult
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private readonly AsyncCallback _callback;
        private Timer _timer;
        private int _completed;
        private Packet _response;
        private Exception _error;

        public PendingSend(AsyncCallback callback)
        {
            _callback = callback;
        }

        public object AsyncState
        {
            get { return null; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return _done; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return _completed != 0; }
        }

        public void StartTimer(int timeout, Action onTimeout)
        {
            _timer = new Timer(_ => onTimeout(), null, timeout, Timeout.Infinite);
        }

        public void Complete(Packet response, Exception error)
        {
            if (Interlocked.Exchange(ref _completed, 1) != 0)
                return;
            if (_timer != null)
                _timer.Dispose();
            _response = response;
            _error = error;
            _done.Set();
            if (_callback != null)
                ThreadPool.QueueUserWorkItem(_ => _callback(this));
        }

        /// <summary>
        /// Waits for completion; returns the reply (null for packets that expect none) or throws
        /// the failure.
        /// </summary>
        public Packet End()
        {
            _done.WaitOne();
            if (_error != null)
                throw _error;
            return _response;
        }
    }
}
