/*
 * Gathers shared client helpers behind one instance: running work on the WPF dispatcher, running
 * actions on named background threads, running keyed actions at most once, loading RTF or plain
 * text into the notification banner, XML escaping, and file upload with callbacks. Async records
 * each running worker thread in _workers, and GetThreadReport suspends those threads to capture
 * their stacks. DoOnce and DoOnceAsync share one key set, and no code in this class removes keys
 * from it. ShowRtfText queues its UI work through DoOnUIThreadAsync and fills the banner through
 * LoadRtfToFlowDocument. SendFile stores callbacks per WebClient; the upload event handlers look
 * them up by sender, and the completion handler removes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml;
using DesktopClient.Model;
using RemoteDiagnostics.Types;
using DesktopClient.XMPP;

namespace DesktopClient.Views.Controls
{
    public class MiscaleniousFunctionsHelper
    {
        /// <summary>
        /// Holds threads that are running an Async action. Async adds and removes them under a lock
        /// on this list, and GetThreadReport enumerates under the same lock.
        /// </summary>
        private readonly List<Thread> _workers = new List<Thread>();
        /// <summary>
        /// Holds keys already claimed by DoOnce or DoOnceAsync. A key stays even when its action
        /// fails, so each key runs at most once on this instance.
        /// </summary>
        private readonly HashSet<string> _actionsToDoOnce = new HashSet<string>();
        /// <summary>
        /// Pairs each uploading WebClient with its progress and completion callbacks, so the shared
        /// event handlers can find them from the sender.
        /// </summary>
        private readonly Dictionary<WebClient, Tuple<Action<long, long>, Action<bool, string>>> _fileCallbacks
            = new Dictionary<WebClient, Tuple<Action<long, long>, Action<bool, string>>>();

        private XmlElement _unescapeNode;

        /// <summary>
        /// The constructor is protected, so outside code shares this one instance along with its
        /// thread, key and callback state.
        /// </summary>
        public static readonly MiscaleniousFunctionsHelper Instance = new MiscaleniousFunctionsHelper();

        protected MiscaleniousFunctionsHelper()
        {
        }

        /// <summary>
        /// Wraps the live list rather than copying it, so this view changes as threads start and
        /// finish.
        /// </summary>
        public ReadOnlyCollection<Thread> Threads { get { return new ReadOnlyCollection<Thread>(_workers); } }

        /// <summary>
        /// Replaces the whole content of the document with the RTF or text, then wires up every
        /// hyperlink in it. Failures are logged and not rethrown.
        /// </summary>
        public void LoadRtfToFlowDocument(string rtf, FlowDocument document)
        {
            try
            {
                var txt = new TextRange(document.ContentStart, document.ContentEnd);
                // A string starting with "/" or "pack:" is taken as a resource path. Anything
                // else, or a lookup that gives null, is loaded below as the content itself.
                var stream = rtf.StartsWith("/") || rtf.StartsWith("pack:") ? Application.GetResourceStream(new Uri(rtf, UriKind.RelativeOrAbsolute)) : null;
                if (stream != null)
                {
                    Stream file = stream.Stream;
                    txt.Load(file, DataFormats.Rtf);
                }
                else
                {
                    // A server notice brings the document itself, RTF or plain text, rather than
                    // the path of a resource.
                    txt.Load(new MemoryStream(Encoding.UTF8.GetBytes(rtf)), rtf.StartsWith("{\\rtf") ? DataFormats.Rtf : DataFormats.Text);
                }

                // Links are wired after loading, because they exist only once the content is in
                // the document.
                var hyperlinks = DesktopClient.Model.Utils.GetVisuals(document).OfType<Hyperlink>();

                foreach (var link in hyperlinks)
                {
                    // The target "manual" opens the built-in help; every other URI goes to
                    // Utils.OpenLink.
                    link.RequestNavigate += (obj, args) =>
                                                {
                                                    if (args.Uri.ToString() == "manual") App.Browser.ShowHelp();
                                                    else Utils.OpenLink(args.Uri.ToString());
                                                };
                }
            }
            catch(Exception e)
            {
                ExceptionManager.LogException(e, "LoadRtfToFlowDocument", "Error while loading RTF document: " + e.Message);
            }
        }

        /// <summary>
        /// Queues the banner update on the dispatcher, so it can be called from any thread and
        /// returns before the banner shows. pathToRtf may be a resource path or the document text
        /// itself.
        /// </summary>
        public void ShowRtfText(string pathToRtf, string title = null, params Tuple<string, Action>[] buttons)
        {
            App.Miscalenious.DoOnUIThreadAsync(() => 
            {
                LoadRtfToFlowDocument(pathToRtf, App.UI.MainWindow.flowDocument);
                // A null or empty title falls back to the localized default caption.
                App.UI.MainWindow.txtNotificationCaption.Text = string.IsNullOrEmpty(title) ? GetString.Get("txt_wnd_notificationtitle") : title;
                // Clearing first keeps the buttons of an earlier notice off this one.
                App.UI.MainWindow.listNotificationButtons.Items.Clear();

                if (buttons != null)
                {
                    foreach (var button in buttons)
                    {
                        // Each button becomes a caption paired with a command that wraps its
                        // action.
                        App.UI.MainWindow.listNotificationButtons.Items.Add(
                            new Tuple<string, RelayCommand>(button.Item1, new RelayCommand(button.Item2)));
                    }
                }

                App.UI.MainWindow.ShowInformationBanner = true;

            });
        }

        /// <summary>
        /// Execute action on UI thread without waiting for completion
        /// </summary>
        public void DoOnUIThreadAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal, int? delay = null)
        {
            // With no running application there is no dispatcher, so the call does nothing.
            if (Application.Current == null) return;

            Action actionFinal = () =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // The message of the innermost exception is logged as text, while the outer
                    // exception is passed whole.
                    var excp = e;
                    for(; excp.InnerException != null; excp = excp.InnerException){}

                    ExceptionManager.LogException(e, "DoOnUIThreadAsync", excp.Message);
                }
            };

            try
            {
                // Without a delay the action is queued at once. With a delay, e.g. 500, a timer on
                // the UI dispatcher fires after 500 ms and stops itself on its first tick, so the
                // action runs once.
                if (!delay.HasValue)
                    Application.Current.Dispatcher.BeginInvoke(actionFinal, priority, null);
                else
                {
                    var timer = new DispatcherTimer(priority, Application.Current.Dispatcher);
                    timer.Interval = TimeSpan.FromMilliseconds(delay.Value);
                    timer.Tick += (s, e) => 
                    {
                        timer.Stop();
                        actionFinal();
                    };
                    timer.IsEnabled = true;
                    timer.Start();
                }
            }
            catch (Exception e) { ExceptionManager.LogException(e, "DoOnUIThreadAsync", "Cannot execute operation"); }

        }

        /// <summary>
        /// Blocks the caller until the action has run on the UI thread. Its exceptions are logged
        /// and swallowed, so the caller cannot tell that it failed; with no application it does
        /// nothing.
        /// </summary>
        public void DoOnUIThread(Action action)
        {
            if (Application.Current == null) return;

            Action actionFinal = () =>
                                     {
                                         try
                                         {
                                             action();
                                         }
                                         catch (Exception e)
                                         {
                                             var excp = e;
                                             while (excp.InnerException != null) excp = excp.InnerException;

                                             ExceptionManager.LogException(e, "DoOnUIThread", excp.Message);
                                         }
                                     };

            Application.Current.Dispatcher.Invoke(actionFinal, null);
        }

        /// <summary>
        /// Starts the action on a background thread of its own and returns the task at once.
        /// onError runs on that thread after the failure has been logged.
        /// </summary>
        public Task Async(
            Action action, 
            Action onError = null, 
            int delay = 0, 
            string name = null)
        {
            // With no name given, the caller's type and method are appended, e.g. a call from
            // Foo.Bar names the thread "[Async]Foo.Bar". If that lookup fails, the name stays
            // plain "[Async]".
            if (name == null)
            {
                name = "[Async]";
                try
                {
                    var stackTrace = new StackTrace();
                    if (stackTrace.FrameCount > 1)
                    {
                        var parentFrame = stackTrace.GetFrame(1);
                        var parentMethod = parentFrame.GetMethod();
                        name = name + parentMethod.ReflectedType.Name + '.' + parentMethod.Name;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.Error(ex, typeof(MiscaleniousFunctionsHelper).Name, "Async");
                }
            }

            Action actionFinal =
                () =>
                    {
                        Thread.CurrentThread.Name = name;
                        // A background thread does not keep the process alive at exit.
                        Thread.CurrentThread.IsBackground = true;

                        // A thread abort is swallowed with no logging and no onError call. Any
                        // other exception is logged with its innermost message, and then onError
                        // runs.
                        try
                        {
                            // The thread registers before its delay, so a thread that is still
                            // sleeping already shows in Threads and in the thread reports.
                            lock (_workers)
                                _workers.Add(Thread.CurrentThread);
                            
                            if (delay > 0) Thread.Sleep(delay);

                            action();
                        }
                        catch (ThreadAbortException) { /*do nothing*/ }
                        catch (Exception e)
                        {
                            var excp = e;
                            while (excp.InnerException != null) excp = excp.InnerException;

                            ExceptionManager.LogException(e, "Async Operation", excp.Message);

                            if (onError != null) onError();
                        }
                        finally
                        {
                            // Removing the thread in finally keeps the list to live workers
                            // whether the action returned, threw or was aborted.
                            lock (_workers)
                                _workers.Remove(Thread.CurrentThread);
                        }
                    };

            // Exceptions are handled inside actionFinal, so the returned task completes normally
            // even when the action failed. LongRunning gives each action a thread of its own: a
            // thread's name can be set only once, so a reused pool thread would throw above.
            return Task.Factory.StartNew(actionFinal, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities, e.g. "a&lt;b"
        /// gives "a&amp;lt;b".
        /// </summary>
        public string EscapeXml(string xml)
        {
            return SecurityElement.Escape(xml);
        }

        public string UnescapeXml(string text)
        {
            // One element is reused for every call. The text is parsed as XML content, so "a &amp;
            // b" gives "a & b" and tags are dropped, leaving only their text.
            if (_unescapeNode == null)
            {
                var doc = new XmlDocument();
                _unescapeNode = doc.CreateElement("root");
            }
            // If the text is not well-formed XML content, this setter throws an XmlException,
            // which reaches the caller.
            _unescapeNode.InnerXml = text;
            return _unescapeNode.InnerText;
        }

        /// <summary>
        /// Builds a text report of each registered worker's stack. Each thread is suspended while
        /// its stack is captured and then resumed. A thread whose capture fails adds nothing, and
        /// any other failure returns the report built so far.
        /// </summary>
        public string GetThreadReport()
        {
            var report = "";

            try
            {
                lock (_workers)
                     foreach (var thread in _workers)
                     {
                         thread.Suspend();
                         try
                         {
                             var trace = new StackTrace(thread, true);
                             // Each thread gets a header with its name and state, then one line
                             // per frame in the form "[file:line] method (namespace)". File and
                             // line appear only where debug symbols are found.
                             report += string.Format("\r\n\r\n\r\nThread [{0} - {1}] report\r\n\r\n", thread.Name, thread.ThreadState)
                                       +
                                       trace.GetFrames()
                                            .Select(
                                                frame =>
                                                string.Format("[{0}:{1}] {2} ({3})", frame.GetFileName(),
                                                              frame.GetFileLineNumber(),
                                                              frame.GetMethod(),
                                                              frame.GetMethod().DeclaringType.Namespace)).Aggregate("",
                                                                                              (current, value) =>
                                                                                              current + value + "\r\n");
                         }
                         catch(Exception) { }

                         thread.Resume();
                     }
            }
            catch (Exception) { }

            return report;
        }

        /// <summary>
        /// Returns the stack of one thread as structured frames, suspending the thread during
        /// capture and resuming it in finally. Any failure returns an empty list.
        /// </summary>
        public List<StackFrameInfo> GetThreadStackTrace(Thread thread)
        {
            var report = new List<StackFrameInfo>();

            try
            {
                thread.Suspend();
                
                var trace = new StackTrace(thread, true);
                report = trace.GetFrames().Select(c => new StackFrameInfo
                                                           {
                                                               FileColumnNumber = c.GetFileColumnNumber(),
                                                               FileLineNumber = c.GetFileLineNumber(),
                                                               FileName = c.GetFileName(),
                                                               IlOffset = c.GetILOffset(),
                                                               MethodName = c.GetMethod().Name,
                                                               Namespace = c.GetMethod().DeclaringType.Namespace,
                                                               NativeOffset = c.GetNativeOffset()
                                                           }).ToList();
            }
            catch (Exception){}
            finally
            {
                thread.Resume();
            }

            return report;
        }

        /// <summary>
        /// Runs the action on the caller's thread only for the first call with a given key; later
        /// calls with that key return at once. The key is claimed before the action runs, so a
        /// failed action is not retried; it is logged and then reported through onError.
        /// </summary>
        public void DoOnce(Action action, string key, Action onError = null)
        {
            // The check and the claim are made under one lock, so two callers cannot both pass.
            lock (_actionsToDoOnce)
            try
            {
                lock (_actionsToDoOnce)
                    if (_actionsToDoOnce.Contains(key)) return;

            }
            finally
            {
                lock (_actionsToDoOnce)
                    _actionsToDoOnce.Add(key);
            }

            try
            {
                // The action runs outside the lock, so a slow action does not hold up calls for
                // other keys.
                action();
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "MiscaleniousHelper", "DoOnce with key " + key);

                if (onError != null) onError();

            }
        }

        /// <summary>
        /// Claims the key the same way and then hands the action to Async. Because frame 1 of Async
        /// is this method, the thread is named "[Async]MiscaleniousFunctionsHelper.DoOnceAsync".
        /// </summary>
        public void DoOnceAsync(Action action, string key, Action onError = null)
        {
            // The check and the claim are made under one lock, so two callers cannot both pass.
            lock (_actionsToDoOnce)
            try
            {
                lock (_actionsToDoOnce)
                    if (_actionsToDoOnce.Contains(key)) return;

            }
            finally
            {
                lock (_actionsToDoOnce)
                    _actionsToDoOnce.Add(key);
            }

            Async(action, onError);
        }


        /// <summary>
        /// Starts an asynchronous upload of the file to the upload service URL and returns;
        /// progress and the final result arrive through the handlers below. If setup fails,
        /// callback receives false and "Internal error".
        /// </summary>
        public void SendFile(string filename, Action<long, long> progress, Action<bool, string> callback)
        {
            try
            {
                using (var client = App.Connection.CreateWebClient())
                {
                    // The callbacks are stored before the handlers are attached, so even the first
                    // event finds them.
                    _fileCallbacks[client] = new Tuple<Action<long, long>, Action<bool,string>>(progress, callback);
    
                    client.UploadProgressChanged += UploadProgressChanged;
                    client.UploadFileCompleted += UploadFileCompleted;
                    client.UploadFileAsync(new Uri(App.Connection.Nx[NxService.Upload], UriKind.Absolute), filename);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, typeof(MiscaleniousFunctionsHelper).Name, "Error while sending file");
                if (callback != null) callback(false, "Internal error");
            }
        }

        /// <summary>
        /// Removes the client's callbacks from the map before calling back, so each entry is
        /// dropped once its upload ends. On success the callback gets the response body decoded as
        /// UTF-8; on failure it gets a description of the error.
        /// </summary>
        private void UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            var client = (WebClient) sender;
            var callback = _fileCallbacks[client].Item2;
            _fileCallbacks.Remove(client);

            if (callback == null) return;

            if (e.Error == null)
            {
                var response = Encoding.UTF8.GetString(e.Result);
                callback(true, response);
            }
            else
            {
                var message = e.Error.WebExceptionDescription();
                callback(false, message);
            }
        }

        private void UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            // Forwards the bytes sent and the total bytes to the stored progress callback, e.g.
            // 512 and 2048 for a quarter done.
            var client = (WebClient) sender;
            var callbacks = _fileCallbacks[client];

            var onprogress = callbacks.Item1;
            onprogress(e.BytesSent, e.TotalBytesToSend);
        }
    }
}
