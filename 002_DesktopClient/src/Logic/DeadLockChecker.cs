/*
 * Watches the WPF UI thread for hangs and reacts when one is found. A DispatcherTimer on the UI
 * thread sets a shared ManualResetEvent every 500 ms, and a background thread checks every 15
 * seconds whether that event was set. If it was not, the checker suspends the UI thread, takes two
 * stack traces 3 seconds apart and treats identical traces as a deadlock unless the thread is
 * waiting in the message pump. On a deadlock it kills the helper processes matched by name, and on
 * the first one per run it writes a report to the server or to a temporary file opened in Notepad.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using DesktopClient.Model;
using DesktopClient.XMPP;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Threading;

namespace DesktopClient.Logic
{
    public class DeadLockChecker
    {
        /// <summary>
        /// Single shared instance; the protected constructor leaves this as the usual way to get
        /// one.
        /// </summary>
        public static readonly DeadLockChecker Instance = new DeadLockChecker();

        #region Creation and startup

        protected DeadLockChecker()
        {
        }

        /// <summary>
        /// Set by the UI timer and reset by the checker after each cycle, so it records whether any
        /// tick ran since the last check.
        /// </summary>
        private readonly ManualResetEvent _event = new ManualResetEvent(false);

        public void Start()
        {
            // The "DeadLockChecker.start" key keeps repeated Start calls from creating more timers
            // or checker threads. Startup is sent to the UI thread because a DispatcherTimer ticks
            // on the dispatcher of the thread that creates it.
            App.Miscalenious.DoOnce(() =>
            {
                App.Miscalenious.DoOnUIThreadAsync(_start);
            }, "DeadLockChecker.start");
        }

        private void _start()
        {
            StartMonitoring();

            var thread = new Thread(Checker);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "DeadLockChecker";
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.AboveNormal;
            thread.Start();
        }

        public void Signal()
        {
            _event.Set();
        }

        private void Checker()
        {
            bool sent = false;
            // Because the event is manual-reset, a signal during the 15 second sleep stays set and
            // WaitOne returns at once. A timeout means no tick ran in about 16 seconds.
            while (!App.Exiting)
            {
                Thread.Sleep(15000);

                if (!_event.WaitOne(1000))
                {
                    if (IsDeadLock())
                    {
                        KillAwesomium();
                        // Processes are killed on every detected deadlock, but the report goes out
                        // only once per checker thread.
                        if (!sent)
                        {
                            sent = true;

                            if (App.Debug.DeadLock)
                                ReportToNotepad();
                            else
                                ReportToServer();
                        }
                    }
                }
                _event.Reset();
            }
        }

        private void KillAwesomium()
        {
            try
            {
                foreach (var process in Process.GetProcessesByName("awesomium_process"))
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "DeadLockChecker", "KillAwesomium", "");
            }
        }

        /// <summary>
        /// Builds one line per frame of the UI thread's stack as "[file:line] method (namespace)".
        /// It returns an empty string if suspending or tracing fails. The inner catch lets Resume
        /// still run when building the trace throws.
        /// </summary>
        private string GetCurrentPositionSignature()
        {
            string trace = "";
            try
            {
                var appThread = Application.Current.Dispatcher.Thread;
                appThread.Suspend();

                try
                {
                    var stackTrace = new StackTrace(appThread, true);
                    trace = stackTrace.GetFrames().Select(frame => string.Format("[{0}:{1}] {2} ({3})", frame.GetFileName(), frame.GetFileLineNumber(), frame.GetMethod(), frame.GetMethod().DeclaringType.Namespace)).Aggregate(trace, (current, value) => current + value + "\r\n");

                }
                catch (Exception)
                {
                }

                appThread.Resume();
            }

            catch (Exception)
            {
            }

            return trace;
        }

        /// <summary>
        /// Two matching traces 3 seconds apart mean the UI thread has not moved. Two empty traces
        /// also match, but Substring(200) then throws, and the catch returns false. Any trace
        /// shorter than 200 characters gives false the same way.
        /// </summary>
        private bool IsDeadLock()
        {
            try
            {

                string trace1 = GetCurrentPositionSignature();
                // wait a tick
                Thread.Sleep(3000);
                string trace2 = GetCurrentPositionSignature();
                if (trace1 != trace2)
                {
                    return false;
                }

                // skip the first part of the stack
                if (trace1.Substring(200).Contains("Int32 IntGetMessageW"))
                    return false;



                if (trace1.Substring(200).Contains("Void GetMessageW"))
                    return false;



                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// The payload is "version;login;0\n" followed by "Deadlock;" and the stack and thread
        /// report. The response is ignored.
        /// </summary>
        private void ReportToServer()
        {
            string dump = CreateReportToString();

            #region Send data to servr

            try
            {
                // collect data
                string data = string.Format("{0};{1};{2}\n", App.Version, App.Connection.LastUsedLogin, 0);
                data += string.Format("{0};{1}", "Deadlock", dump);

                // create request
                using (var wc = App.Connection.CreateWebClient())
                {
                    // send request
                    var reqparm = new NameValueCollection();
                    reqparm.Add("data", data);
                    wc.UploadValues(new Uri(App.Connection.Nx[NxService.Report], UriKind.Absolute), "POST", reqparm);
                    // ignore response
                }
            }
            catch (WebException ex)
            {
                // Timeouts return silently. Other web failures are logged with their status.
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    // ignore timeouts
                    return;
                }
                ExceptionManager.LogException(ex, "SendStatistics", "Cannot send statistics: " + ex.Status);
            }
            catch (Exception ex)
            {
                ExceptionManager.LogException(ex, "SendStatistics", "Cannot send statistics");
            }

            #endregion
        }

        private void ReportToNotepad()
        {
            string reportFile = CreateReportToFile();
            ShowNotepadWithReport(reportFile);
        }

        private void ShowNotepadWithReport(string filename)
        {
            try
            {
                Process.Start("notepad.exe", filename);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same suspend, trace and resume steps as the signature method, then appends the
        /// thread report after three blank lines.
        /// </summary>
        public string CreateReportToString()
        {
            string trace = "";
            try
            {
                var appThread = Application.Current.Dispatcher.Thread;
                appThread.Suspend();

                try
                {
                    var stackTrace = new StackTrace(appThread, true);
                    trace = stackTrace.GetFrames().Select(frame => string.Format("[{0}:{1}] {2} ({3})", frame.GetFileName(), frame.GetFileLineNumber(), frame.GetMethod(), frame.GetMethod().DeclaringType.Namespace)).Aggregate(trace, (current, value) => current + value + "\r\n");

                }
                catch (Exception)
                {
                }

                appThread.Resume();
            }

            catch (Exception)
            {
            }

            trace = trace + "\r\n\r\n\r\n" + App.Miscalenious.GetThreadReport();


            return trace;
        }

        private string CreateReportToFile()
        {
            // A new temporary file is created on each call and is not deleted here, so Notepad can
            // open it afterwards.
            string reportFile = Path.GetTempFileName();

            using (StreamWriter sw = File.CreateText(reportFile))
            {
                sw.WriteLine("TalneDor dead-lock report");
                sw.WriteLine("");
                sw.WriteLine("");

                string trace = CreateReportToString();

                sw.Write(trace);

                sw.Flush();
                sw.Close();
            }
            return reportFile;
        }

        public void StartMonitoring()
        {
            // The first signal means the first check does not depend on a tick having already run.
            Signal();
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            // Ticks run only while the UI thread processes its dispatcher queue, so a blocked UI
            // thread stops the signals.
            timer.Tick += (param0, param1) => Signal();
            timer.Start();
        }
    }
}
