/*
 * Gathers the client's developer and operator tooling into one observable singleton. Its
 * constructor uses App.UI.SetHotKey to bind keys and typed command words to actions such as
 * toggling debug and logging flags, profiling memory, CPU and the UI thread, picking an element on
 * screen and opening remote diagnostics. Most of those actions return early unless
 * App.Debug.DebugMode is on, so the "debug" word has to be used before them. The flags are exposed
 * as properties that raise PropertyChanged only on a real change, so views can bind to them.
 * MeasureCPU times DataContractSerializer round trips of TestData lists. AnalyzePerformance
 * samples the dispatcher thread's stack on a separate STA thread and shows a histogram of the
 * frames.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopClient.Logic;
using DesktopClient.Properties;
using DesktopClient.RemoteDiagnostics;
using DesktopClient.View;
using DesktopClient.Views;
using DesktopClient.Views.Controls;
using DesktopClient.Views.Controls.ChatTab;
using DesktopClient.Views.Dialogs;
using Gibraltar.Agent;
using RemoteDiagnostics.Types;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Thread = System.Threading.Thread;

namespace DesktopClient.Model
{
    using Application = System.Windows.Application;

    public class DebugHelper : INotifyPropertyChanged
    {
        /// <summary>
        /// Bit set of features being debugged, read by InProgess. The ChatDebugging setter flips
        /// its ChatDebugging bit with XOR, so that bit follows the property only while nothing else
        /// writes this public field.
        /// </summary>
        public DebugFeature CurrentlyDebugginFeature = DebugFeature.Generic;

        /// <summary>
        /// Helper field holding the object last picked on screen in debug mode
        /// </summary>
        public object Object;

        /// <summary>
        /// Protected, so outside code reaches the shared Instance. Construction registers every
        /// hotkey, which means App.UI must already exist the first time DebugHelper is touched.
        /// </summary>
        protected DebugHelper()
        {
            // Key.L and the "log" word negate VisitorLog and IsLoggingEnabled each on its own
            // rather than setting both to one common value. IsLoggingEnabled is persisted through
            // App.Settings.
            App.UI.SetHotKey(Key.L, () =>
                {
                    VisitorLog = !VisitorLog;
                    IsLoggingEnabled = !IsLoggingEnabled;
                });

            App.UI.SetHotKey(Key.P, () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }
                    App.Console.Show();
                });

            // Closes the current chat through App.Chat. Unlike most entries here, it works without
            // debug mode.
            App.UI.SetHotKey(Key.W, () =>
                {
                    App.Chat.CloseCurrent();
                }, true, false, false);

            App.UI.SetHotKey("memory", () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }

                    // Groups every live tracked object by its type's short name and keeps the 20
                    // largest groups. For example, 500 live objects of type A and 40 of type B
                    // print "500    A" above "40    B".
                    var trackedObjects =
                        ObjectTracker.GetAllLiveTrackedObjects().GroupBy(c => c.GetType().Name).OrderByDescending(
                            c => c.Count()).Take(20).ToList();
                    var sb = new StringBuilder();
                    foreach(var type in trackedObjects)
                    {
                        sb.AppendFormat("{1}    {0}\n", type.Key, type.Count());
                    }
                    // The report goes to the log at warning level, not to a dialog.
                    Log.Warning("Memory profiling", "Memory profiling", sb.ToString(), "");
                });

            App.UI.SetHotKey("dead", () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }

                    // Only flips the DeadLock flag and reports its new state; the flag has effect
                    // only where App.Debug.DeadLock is read.
                    App.Debug.DeadLock = !App.Debug.DeadLock;
                    MessageBox.Show("Dead-lock mode " + (App.Debug.DeadLock ? "ON" : "OFF"));
                });

            // The single switch for debug mode, and it is not gated itself, so this is how the
            // gated entries here get enabled.
            App.UI.SetHotKey("debug", () =>
                {
                    App.Debug.DebugMode = !App.Debug.DebugMode;
                    MessageBox.Show("Debug mode " + (App.Debug.DebugMode ? "ON" : "OFF"));
                });

            App.UI.SetHotKey("gpu", () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }

                    // RenderCapability.Tier keeps the rendering tier in its high word, so shifting
                    // right by 16 shows 0, 1 or 2.
                    MessageBox.Show("Render tier: " + (RenderCapability.Tier >> 16));
                });

            App.UI.SetHotKey("cpu", () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }

                    // Shows the milliseconds MeasureCPU took, or -1 if the measurement threw.
                    MessageBox.Show("CPU: " + MeasureCPU());
                });

            App.UI.SetHotKey("comment", () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }

                    App.Debug.IsCommentsEnabled = !App.Debug.IsCommentsEnabled;
                });
            
            App.UI.SetHotKey("limit", () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }
                    // Switches every feature off through App.Features; the "disable" word below
                    // does the same.
                    App.Features.SwitchAll(false);
                });

            App.UI.SetHotKey("log", () =>
                {
                    VisitorLog = !VisitorLog;
                    IsLoggingEnabled = !IsLoggingEnabled;
                });

            App.UI.SetHotKey("times", () => TimeMeasuresWindow.Show());

            // Builds a fresh RelayCommand on each press and runs it with no parameter, which
            // toggles the remote diagnostics connection.
            App.UI.SetHotKey(Key.F1, () => ConnectToDeveloperCommand.Execute(null), true, false, false);

            App.UI.SetHotKey("plugin", () => { App.Plugins.ShowManagerWindow(); });

            App.UI.SetHotKey(Key.F6, () => { App.Plugins.ShowManagerWindow(); }, false, false, false);

            // Goes through the ChatDebugging setter, so the ChatDebugging bit in
            // CurrentlyDebugginFeature flips too.
            App.UI.SetHotKey("chat", () => ChatDebugging = !ChatDebugging);

            // Blocks whichever thread runs hotkey actions for 20 seconds.
            App.UI.SetHotKey("hang", () => Thread.Sleep(20000));

            App.UI.SetHotKey("performance", () =>
                {
                    // Checks this instance's DebugMode, while the other gated entries read
                    // App.Debug.DebugMode.
                    if (!DebugMode)
                        return;

                    AnalyzePerformance();
                }
                );

            App.UI.SetHotKey(Key.Insert, () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }

                    // Starts a one-shot pick: the next left click on the main window yields the
                    // clicked element, which is shown in a box and kept in App.Debug.Object. A
                    // null source is ignored.
                    SelectObject(obj =>
                        {
                            if (null != obj)
                            {
                                MessageBox.Show("You selected " + obj);
                                App.Debug.Object = obj;
                            }
                        });
                });

            App.UI.SetHotKey("disable", () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }
                    App.Features.SwitchAll(false);
                });

            App.UI.SetHotKey(Key.Next, () => { App.UI.GotoNextUnansweredChat(); }, true, false, false);

            App.UI.SetHotKey(Key.Prior, () => { App.UI.GotoPreviousChat(); }, true, false, false);
            
            App.UI.SetHotKey("startup", () =>
                {
                    // Reports App.BusinessLog.StartupTime in milliseconds, with or without debug
                    // mode.
                    MessageBox.Show("Startup takes " + App.BusinessLog.StartupTime.Value + "ms");
                });

            App.UI.SetHotKey("message", () =>
                {
                    // Adds a fixed Russian notice pointing to the simplified visitor window in the
                    // settings, under the "default" key.
                    App.Notifications.Add("Внимание! Упрощенная версия окна посетителей доступна в настройках программы. Показать >>", "default");
                });

            App.UI.SetHotKey(Key.F3, () =>
                {
                    // F3 opens the account switcher only when App.Connection.EnableQuickLogin is
                    // set; debug mode plays no part.
                    if (!App.Connection.EnableQuickLogin)
                    {
                        return;
                    }
                   ChangeAccountWindow.Show();
                }, false, false, false);

            App.UI.SetHotKey(Key.F, OpenFilter, true, false, false);

            App.UI.SetHotKey(Key.F4, () =>
                {
                    if (false == App.Debug.DebugMode)
                    {
                        return;
                    }

                    // Snapshots the visitor list and takes the first 10 Visitor entries. Each
                    // OpenChat is queued on its own at ApplicationIdle priority, so the hotkey
                    // returns at once and the chats open one at a time when the dispatcher has
                    // nothing more urgent to do.
                    foreach (var item in App.Router.VisitorList.OfType<Visitor>().ToList().Take(10))
                    {
                        App.Miscalenious.DoOnUIThreadAsync(() => item.OpenChat(), DispatcherPriority.ApplicationIdle);
                    }
                }, false, false, false);
        }

        /// <summary>
        /// Toggles search for the active tab. On the online or offline visitor list it flips
        /// VisitorListQuickSearch; on a chat view it flips that view model's text search. With no
        /// active view, or with other content, nothing happens.
        /// </summary>
        public void OpenFilter()
                {
            if (App.UI.ActiveView == null)
            {
                return;
                    }

            if (App.UI.ActiveView.Type == TabItemContainer.Types.VisitorList
                || App.UI.ActiveView.Type == TabItemContainer.Types.OfflineVisitorList)
            {
                VisitorListQuickSearch = !VisitorListQuickSearch;

                // Turning quick search on forces the chat, browse and busy header rows visible;
                // turning it off leaves them as they are.
                if (VisitorListQuickSearch)
                {
                    App.Router.ChatHeader.IsRowsVisible = true;
                    App.Router.BrowseHeader.IsRowsVisible = true;
                    App.Router.BusyHeader.IsRowsVisible = true;
                }
                    }
            else
            {
                var view = App.UI.ActiveView.Content as ChatViewControl;
                if (view != null && view.ViewModel != null)
                {
                    view.ViewModel.IsTextSearchActive.Value = !view.ViewModel.IsTextSearchActive.Value;
                        }
                    }
        }

        /// <summary>
        /// Arms the pick that OnMouseClick finishes: it sets a hand cursor, stores the callback and
        /// adds a window-level preview handler registered with handledEventsToo true. That handler
        /// runs even if an element has already marked the click handled. Without a main window
        /// nothing is armed and the callback never runs.
        /// </summary>
        private void SelectObject(Action<object> callback)
        {
            if (null == App.UI.MainWindow)
            {
                return;
            }

            App.UI.MainWindow.Cursor = Cursors.Hand;
            // Only one callback is held; a later SelectObject replaces it.
            _mouseCallback = callback;
            App.UI.MainWindow.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(OnMouseClick), true);
        }

        private void OnMouseClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the pick click from also acting on the element under
            // the cursor.
            e.Handled = true;
            App.UI.MainWindow.Cursor = Cursors.Arrow;
            // RemoveHandler with a new delegate still detaches the one added in SelectObject,
            // because delegates to the same method on the same instance compare equal. This is
            // what makes the pick one-shot.
            App.UI.MainWindow.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(OnMouseClick));

            if (null != _mouseCallback)
            {
                // OriginalSource is the element actually hit, which can be a part inside a
                // control's template rather than the control itself.
                _mouseCallback(e.OriginalSource);
            }
        }

        /// <summary>
        /// With a debugger attached, it shows the unformatted message in a box and skips logging.
        /// Otherwise it formats message with args and logs it as critical; a placeholder such as
        /// {1} with only one arg makes string.Format throw FormatException there.
        /// </summary>
        public void CriticalError(string message, params object[] args)
        {
            if (Debugger.IsAttached)
            {
                MessageBox.Show("Critical error: " + message);
                return;
            }

            Log.Critical("CriticalError", string.Format(message, args), "Critical error happened");
        }

        /// <summary>
        /// Always false; the getter reads no state.
        /// </summary>
        public bool IsActive
        {
            get { return false; }
        }

        /// <summary>
        /// The shared instance. Because the constructor registers the hotkeys, they are set up when
        /// the type is first used.
        /// </summary>
        public static readonly DebugHelper Instance = new DebugHelper();

        /// <summary>
        /// Per Enum.HasFlag, true when every bit of feature is set in CurrentlyDebugginFeature. For
        /// example, if ChatDebugging is a nonzero flag, InProgess(DebugFeature.ChatDebugging)
        /// becomes true once the ChatDebugging property is turned on.
        /// </summary>
        public bool InProgess(DebugFeature feature = DebugFeature.Generic)
        {
            return CurrentlyDebugginFeature.HasFlag(feature);
        }

        #region Properties

        #region ChatDebugging

        private bool _chatDebugging;

        public bool ChatDebugging
        {
            get { return _chatDebugging; }
            set
            {
                if (_chatDebugging == value)
                {
                    return;
                }

                _chatDebugging = value;
                // The equality guard above means this XOR runs only on a real change, so turning
                // the property on and then off restores the bit to its earlier state.
                CurrentlyDebugginFeature ^= DebugFeature.ChatDebugging;
                OnPropertyChanged("ChatDebugging");
            }
        }

        #endregion ChatDebugging

        #region VisitorLog

        private bool _visitorLog;

        public bool VisitorLog
        {
            get { return _visitorLog; }
            set
            {
                if (_visitorLog == value)
                {
                    return;
                }

                _visitorLog = value;
                OnPropertyChanged("VisitorLog");
            }
        }

        #endregion VisitorLog

        #region Proxy

        private bool _proxy;

        public bool Proxy
        {
            get { return _proxy; }
            set
            {
                if (_proxy == value)
                {
                    return;
                }

                _proxy = value;
                OnPropertyChanged("Proxy");
            }
        }

        #endregion Proxy

        #region HasError

        private bool _hasError;

        public bool HasError
        {
            get { return _hasError; }
            set
            {
                if (_hasError == value)
                {
                    return;
                }

                _hasError = value;
                OnPropertyChanged("HasError");
            }
        }

        #endregion HasError

        #region Logging

        /// <summary>
        /// Stored in App.Settings rather than in a field, and saved right away on every real
        /// change.
        /// </summary>
        public bool IsLoggingEnabled
        {
            get { return App.Settings.IsLoggingEnabled; }
            set
            {
                if (App.Settings.IsLoggingEnabled == value)
                {
                    return;
                }

                App.Settings.IsLoggingEnabled = value;
                App.Settings.Save();
                OnPropertyChanged("IsLoggingEnabled");
            }
        }

        #endregion Logging

        #region DeadLock

        private bool _deadLock;

        public bool DeadLock
        {
            get { return _deadLock; }
            set
            {
                if (_deadLock == value)
                {
                    return;
                }

                _deadLock = value;
                OnPropertyChanged("DeadLock");
            }
        }

        #endregion DeadLock

        #region DebugMode

        private bool _debugMode;

        public bool DebugMode
        {
            get { return _debugMode; }
            set
            {
                if (_debugMode == value)
                {
                    return;
                }

                _debugMode = value;
                OnPropertyChanged("DebugMode");
                // Only switching on refreshes existing elements; switching off calls nothing
                // extra.
                if (_debugMode)
                {
                    // update highlighter elements
                    Highlighter.TurnOnForExistingElements();
                }
            }
        }

        #endregion DebugMode

        #region IsCommentsEnabled

        /// <summary>
        /// Starts true, unlike the other boolean flags here, which start false.
        /// </summary>
        private bool _isCommentsEnabled = true;

        /// <summary>
        /// Toggles displaying comments on custom dialog
        /// </summary>
        public bool IsCommentsEnabled
        {
            get { return _isCommentsEnabled; }
            set
            {
                if (_isCommentsEnabled == value)
                {
                    return;
                }

                _isCommentsEnabled = value;
                OnPropertyChanged("IsCommentsEnabled");
            }
        }

        #endregion IsCommentsEnabled

        #endregion Properties

        #region INotifyPropertyChanged implementation

        /// <summary>
        /// Raises PropertyChanged with the given name. Every setter here passes its own property
        /// name as a literal, so renaming a property means updating its string too.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged implementation

        /// <summary>
        /// Callback for the pending pick, set by SelectObject and called by OnMouseClick with the
        /// clicked element.
        /// </summary>
        private Action<object> _mouseCallback;

        #region ActualOnlineCount

        private int _actualOnlineCount;

        /// <summary>
        /// Holds a count with no logic of its own; as with the other properties here, setting an
        /// equal value raises no event.
        /// </summary>
        public int ActualOnlineCount
        {
            get { return _actualOnlineCount; }
            set
            {
                if (value == _actualOnlineCount)
                {
                    return;
                }

                _actualOnlineCount = value;
                OnPropertyChanged("ActualOnlineCount");
            }
        }

        #endregion ActualOnlineCount

        #region QueueLength

        private int _queueLength;

        public int QueueLength
        {
            get { return _queueLength; }
            set
            {
                if (value == _queueLength)
                {
                    return;
                }

                _queueLength = value;
                OnPropertyChanged("QueueLength");
            }
        }

        #endregion QueueLength

        #region LastVisitor

        private bool _lastVisitorChats;

        public bool LastVisitorChats
        {
            get { return _lastVisitorChats; }
            set
            {
                if (value == _lastVisitorChats)
                {
                    return;
                }

                _lastVisitorChats = value;
                OnPropertyChanged("LastVisitorChats");
            }
        }

        #endregion LastVisitor

        #region LastVisitorIndex

        private int _lastVisitorChatIndex;

        public int LastVisitorChatIndex
        {
            get { return _lastVisitorChatIndex; }
            set
            {
                if (value == _lastVisitorChatIndex)
                {
                    return;
                }

                _lastVisitorChatIndex = value;
                OnPropertyChanged("LastVisitorChatIndex");
            }
        }

        #endregion LastVisitorIndex

        #region VisitorListQuickSearch

        private bool _visitorListQuickSearch;

        public bool VisitorListQuickSearch
        {
            get { return _visitorListQuickSearch; }
            set
            {
                if (value == _visitorListQuickSearch)
                {
                    return;
                }

                _visitorListQuickSearch = value;
                OnPropertyChanged("VisitorListQuickSearch");
            }
        }

        #endregion VisitorListQuickSearch

        #region WindowSize

        private string _windowSize;

        public string WindowSize
        {
            get { return _windowSize; }
            set
            {
                // Strings compare by value, so assigning an equal string, or null over null,
                // raises nothing.
                if (value == _windowSize)
                {
                    return;
                }

                _windowSize = value;
                OnPropertyChanged("WindowSize");
            }
        }

        #endregion WindowSize

        #region Revision

        private string _revision;

        public string Revision
        {
            get { return _revision; }
            set
            {
                if (value == _revision)
                {
                    return;
                }

                _revision = value;
                OnPropertyChanged("Revision");
            }
        }

        #endregion Revision

        #region RemoteDiagnosticsAccessCodeGenerator

        private bool _remoteDiagnosticsAccessCodeGenerator;

        public bool RemoteDiagnosticsAccessCodeGenerator
        {
            get { return _remoteDiagnosticsAccessCodeGenerator; }
            set
            {
                if (value == _remoteDiagnosticsAccessCodeGenerator)
                {
                    return;
                }

                _remoteDiagnosticsAccessCodeGenerator = value;
                OnPropertyChanged("RemoteDiagnosticsAccessCodeGenerator");
            }
        }

        #endregion RemoteDiagnosticsAccessCodeGenerator

        /// <summary>
        /// Runs the whole analysis on a new thread so the dispatcher thread being sampled keeps
        /// running. The thread is STA because it creates and shows a WPF window, which needs that
        /// apartment.
        /// </summary>
        public void AnalyzePerformance()
        {
            var analyze = new Action(() =>
            {
                var results = new List<List<StackFrameInfo>>();

                // Takes 200 stack samples of the dispatcher thread 5 ms apart, covering at least
                // about one second of activity.
                for (int i = 0; i < 200; i++)
                {
                    var currentTrace = App.Miscalenious.GetThreadStackTrace(Application.Current.Dispatcher.Thread);
                    results.Add(currentTrace);
                    Thread.Sleep(5);
                }

                // Counts how often each frame appears at each position in the sampled lists. For
                // example, if 150 of the 200 samples have frame X at index 3, depth 3 records X
                // with 150. Frames merge according to StackFrameInfo's equality.
                var groupedByDepth = new Dictionary<int, Dictionary<StackFrameInfo, int>>();
                foreach(var trace in results)
                {
                    for(int i = 0; i < trace.Count; i++)
                    {
                        var currentFrame = trace[i];

                        if (!groupedByDepth.ContainsKey(i))
                        {
                            groupedByDepth[i] = new Dictionary<StackFrameInfo, int>();
                        }

                        if(!groupedByDepth[i].ContainsKey(currentFrame))
                        {
                            groupedByDepth[i][currentFrame] = 0;
                        }

                        groupedByDepth[i][currentFrame] = groupedByDepth[i][currentFrame] + 1;
                    }
                }
   
                var message = "";
                foreach(var k in groupedByDepth)
                {
                    message += string.Format("--- {0} depth ---", k.Key);
                    message+= "\n";

                    // Within each depth, frames are listed most frequent first, as tab-indented
                    // "[count] frame" lines.
                    message += string.Join("", k.Value.OrderByDescending(c=>c.Value).Select(
                        c=>string.Format("\t\t[{1}] {0}\n",c.Key,c.Value)
                        ));
                    message+="\n";
                }

                // ShowDialog runs a message loop on this worker thread, which keeps the report
                // window alive and leaves the main UI free. The thread ends when the window
                // closes.
                var win = new Window()
                    {
                        Content = new ScrollViewer()
                            {
                                Content = new TextBox()
                                    {
                                        Text = message
                                    }
                            }
                    };
                    win.ShowDialog();
            });

            var th = new Thread(() =>
                {
                    analyze();
                });
            th.SetApartmentState(ApartmentState.STA);

            th.Start();
        }

        /// <summary>
        /// Change UI element Red color, important to users notice
        /// </summary>
        public void LogError()
        {
            // Queued on the UI thread without waiting, so HasError changes after this call
            // returns, and its PropertyChanged is raised there for bound views.
            App.Miscalenious.DoOnUIThreadAsync(() => HasError = true);
        }

        /// <summary>
        /// Set UI element color to default
        /// </summary>
        public void ClearError()
        {
            // Same path as LogError, so an error and a clear queued in that order are applied in
            // that order on the UI thread.
            App.Miscalenious.DoOnUIThreadAsync(() => HasError = false);
        }

        /// <summary>
        /// Serialization speed measuring. Measure how fast client typically work with data
        /// </summary>
        /// <returns>Time in milliseconds it took to serialize many objects</returns>
        internal int MeasureCPU()
        {
            // Runs ten rounds, each serializing a fresh list of 10,000 TestData items into memory
            // and reading it back. The timing includes building the lists, and any exception turns
            // the result into -1.
            try
            {
                // measure CPU power by deserialization
                var watch = Stopwatch.StartNew();
                var serializer = new DataContractSerializer(typeof (List<TestData>));
                for (int i = 0; i < 10; i++)
                {
                    var ms = new MemoryStream();
                    var data = TestData.Create();
                    serializer.WriteObject(ms, data);
                    // Rewinding is needed before ReadObject, since writing leaves the stream
                    // position at the end.
                    ms.Seek(0, SeekOrigin.Begin);
                    object result = serializer.ReadObject(ms);
                }
                watch.Stop();
                return (int)watch.ElapsedMilliseconds;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        #region Commands

        /// <summary>
        /// Returns a new RelayCommand on every read, so callers comparing instances see a different
        /// object each time.
        /// </summary>
        public ICommand ConnectToDeveloperCommand
        {
            get
            {
                return new RelayCommand(ReconnectRemoteDiagnostics);
            }
        }

        #endregion Commands

        #region Methods

        /// <summary>
        /// Toggles the remote diagnostics link. When disconnected, it asks for the access code and
        /// connects only if the window returns true; when connected, it disconnects. Both paths
        /// clear ConnectToRemoteDiagnostic and save the settings, while cancelling the window
        /// returns before anything is saved.
        /// </summary>
        private void ReconnectRemoteDiagnostics()
        {
            App.InitializeRemoteDiagnostics();
            if (!RemoteDiagnosticsHelper.Connection.IsConnected)
            {
                // Support lets itself in with the access code it generated (the "diagnostics"
                // switch) and gave the operator.
                if (new RemoteDiagnosticsAccessWindow().ShowDialog() != true) return;
                App.Settings.ConnectToRemoteDiagnostic = false;
                RemoteDiagnosticsHelper.Connection.Connect();
            }
            else
            {
                App.Settings.ConnectToRemoteDiagnostic = false;
                RemoteDiagnosticsHelper.Connection.Disconnect();
            }
            App.Settings.Save();
                }

        /// <summary>
        /// Returns false and logs a critical entry when called on a thread named "Main". Any other
        /// thread passes, including unnamed ones, so the check depends on the main thread having
        /// been given that name.
        /// </summary>
        public bool CheckThread(string name = "")
        {
            if (Thread.CurrentThread.Name == "Main")
            {
                Log.Critical("DebugHelper", "Operation should not be running in main thread! " + name, "");
                return false;
            }

            return true;
        }

        #endregion Methods
    }

    /// <summary>
    /// Payload for MeasureCPU; only the two DataMember properties take part in serialization.
    /// </summary>
    [DataContract]
    public class TestData
    {

        /// <summary>
        /// Builds count items, 10,000 by default; a count of zero or less gives an empty list.
        /// </summary>
        public static List<TestData> Create(int count = 10000)
        {
            var testDataList = new List<TestData>();

            for (int i = 0; i < count; i++)
            {
                testDataList.Add(CreateSingle());
            }

            return testDataList;
        }

        private static TestData CreateSingle()
        {
            // Each item carries two new GUIDs, one as a Guid and one in its 36-character string
            // form, so every serialized item has about the same size.
            var single = new TestData()
            {
                Value1 = Guid.NewGuid(),
                Value2 = Guid.NewGuid().ToString()
            };

            return single;
        }

        [DataMember]
        public Guid Value1 { get; set; }
        
        [DataMember]
        public string Value2 { get; set; }
    }
}
