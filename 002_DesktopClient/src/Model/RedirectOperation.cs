/*
 * Runs one timed redirect countdown at a time. Start records the start moment and runs a 200 ms
 * timer; each tick reports the elapsed fraction of App.Settings.RedirectTimeout to the subscribed
 * tick callback until the timeout passes, then the operation deactivates itself and calls the
 * timeout callback. Stop ends it early and calls the stop callback instead. Subscribe only takes
 * effect while active, so callers call it after Start. Start relies on the constructor's queued
 * UI-thread work having already created the timer.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;
using DesktopClient.Views.Controls;

namespace DesktopClient.Model
{
    public class RedirectOperation
    {
        public bool IsActive{ get; private set; }

        private Action _timeoutCallback;
        private Action _stopCallback;

        private Action<double> _tickCallback;

        private DateTime _start;
        private Timer _timer;

        /// <summary>
        /// The timer is built on the UI thread because a Windows Forms timer raises Tick on the
        /// thread that created it, so callbacks run where UI objects can be touched.
        /// </summary>
        public RedirectOperation()
        {
            App.Miscalenious.DoOnUIThreadAsync(()=>
            {
                _timer = new Timer();
                _timer.Tick += Tick;
                _timer.Interval = 200; // 200 ms
            });
        }

        public void Start()
        {
            if (IsActive)
            {
                ExceptionManager.Error("RedirectOperation", "Trying to redirect while another redirect operation is active");
                return;
            }

            IsActive = true;
            _start = DateTime.Now;
            _timer.Start();
        }

        /// <summary>
        /// Ignored while inactive; a later call replaces all three earlier callbacks.
        /// </summary>
        public void Subscribe(Action<double> tickCallback, Action timeoutCallback, Action stopCallback)
        {
            if (!IsActive)
                return;

            _timeoutCallback = timeoutCallback;
            _tickCallback = tickCallback;
            _stopCallback = stopCallback;
        }

        public void Stop()
        {
            if (!IsActive)
                return;

            // Callbacks are cleared before the stop callback runs, so no tick or timeout can
            // follow a stop.
            IsActive = false;
            _timer.Stop();
            _timeoutCallback = null;
            _tickCallback = null;

            if (_stopCallback != null)
            {
                _stopCallback();
            }
            _stopCallback = null;
        }

        private void Tick(object sender, EventArgs e)
        {
            if (!IsActive)
                return;

            var difference = DateTime.Now - _start;

            if (difference < App.Settings.RedirectTimeout)
            {
                // Fraction of the timeout already used, always below 1 here; for example with a 10
                // s timeout and 2.5 s elapsed it is 0.25.
                var percentage = difference.TotalMilliseconds / (App.Settings.RedirectTimeout).TotalMilliseconds;
            
                if (_tickCallback != null)
                {
                    _tickCallback(percentage);
                }
            }
            else
            {
                // On timeout the stop callback is not called, and a later Stop returns early
                // because IsActive is already false.
                IsActive = false;
                _timer.Stop();

                if (_timeoutCallback != null)
                {
                    _timeoutCallback();
                }
            }
        }
    }
}
