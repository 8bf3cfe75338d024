/*
 * Hosts one visitor's cobrowse browser control and moves it between this view's own holder and the
 * application's shared preview holder. InitializeControl marks the view initialized, and
 * SetVisitor then queues SetWebControl on the UI thread. That method creates the control, wires
 * its events, places it through IsSelectedUpdated and syncs it with the application's current
 * visitor. CurrentVisitorChanged disposes the control once the visitor is neither current nor
 * selected, unless both preview and preloading are enabled. In debug mode, script and desktop
 * messages go to a console list capped at 200 entries, and the zoom buttons scale the control by
 * 1.1 within the range 28 to 500.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Awesomium.Core;
using Awesomium.Windows.Controls;
using DesktopClient.Controls;
using DesktopClient.Model;
using DesktopClient.Views.Dialogs;

namespace DesktopClient.View
{
    /// <summary>
    /// Interaction logic for CobrowseView.xaml
    /// </summary>
    public partial class CobrowseView : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// The change callback only rebuilds the browser once InitializeControl has run; before
        /// that, a new Visitor is simply stored.
        /// </summary>
        public static readonly DependencyProperty VisitorProperty =
            DependencyProperty.Register("Visitor", typeof(Visitor), typeof(CobrowseView),
                new PropertyMetadata(VisitorCallback));

        /// <summary>
        /// Defaults to false; every change reruns IsSelectedUpdated, which decides which holder
        /// parents the browser control.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(CobrowseView),
                new PropertyMetadata(false, IsSelectedCallback));

        /// <summary>
        /// Created lazily in SetWebControl and set back to null by ClearWebControl; null means no
        /// browser exists, and every button handler checks for it.
        /// </summary>
        private Web _web;
        /// <summary>
        /// Set only by InitializeControl and not reset by ClearWebControl, so after a teardown a
        /// new Visitor value recreates the control straight away.
        /// </summary>
        private bool _initialized;
        private bool _showConsole;
        private bool _showHelp;
        /// <summary>
        /// Created once in the constructor and shared by every browser control this view creates;
        /// it stays null if creation threw, and Dispose releases it.
        /// </summary>
        private WebSession _session;
        private bool _isCurrent;
        /// <summary>
        /// Holds the last console text so an identical message arriving right after it is dropped.
        /// </summary>
        private string lastMessage;
        /// <summary>
        /// Bound as the console's ItemsSource; AddConsoleMessage trims it to the newest 200
        /// entries.
        /// </summary>
        private readonly ObservableCollection<CobrowseLogItem> _console;
        private static void VisitorCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (CobrowseView) d;
            if (view.Visitor != null && view._initialized)
            {
                view.SetVisitor();
            }
        }

        public Visitor Visitor {
            get { return (Visitor)GetValue(VisitorProperty); }
            set { SetValue(VisitorProperty, value); }
        }

        private void SetVisitor()
        {
            var visitor = Visitor;
            if (visitor == null)
            {
                return;
            }
            if (!_initialized)
            {
                return;
            }
            // Queued rather than run inline, so _web may still be null when SetVisitor and
            // InitializeControl return.
            App.Miscalenious.DoOnUIThreadAsync(SetWebControl);
        }

        private static void IsSelectedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (CobrowseView)d;
            view.IsSelectedUpdated();
        }

        private void IsSelectedUpdated()
        {
            if (IsSelected)
            {
                // With no control yet, InitializeControl eventually reaches SetWebControl, which
                // calls this method again once the control exists.
                if (_web == null)
                {
                    InitializeControl();
                }
                else
                {
                    Log.Verbose("CobrowseView", "Cobrowse for " + Visitor + " moved to main view");
                    // A WPF element can have only one logical parent, so it is taken out of the
                    // preview holder before it becomes this view's content.
                    App.Browser.PreviewHolder.Children.Remove(_web);
                    // NaN makes the height automatic, so the control fills the main view instead
                    // of keeping the fixed preview height.
                    _web.Height = Double.NaN;

                    if (webControlHolder != null)
                    {
                        webControlHolder.Content = _web;
                    }
                }
            }
            else
            {
                Log.Verbose("CobrowseView", "Cobrowse for " + Visitor + " moved to preload");
                if (webControlHolder != null)
                {
                    webControlHolder.Content = null;
                }

                if (_web != null)
                {
                    // Shrinks to MinHeight (400) and is parked in the preview holder only when
                    // preloading is on; otherwise it stays unparented but alive.
                    _web.Height = _web.MinHeight;
                    if (App.Settings.CobrowsePreloading)
                    {
                        App.Browser.PreviewHolder.Children.Add(_web);
                    }
                }
            }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set{ SetValue(IsSelectedProperty, value);}
        }

        public bool ShowConsole
        {
            get { return _showConsole; }
            set
            {
                if (_showConsole == value)
                {
                    return;
                }
                _showConsole = value;
                OnPropertyChanged("ShowConsole");
                ShowHideConsole(value);
            }
        }

        private void ShowHideConsole(bool value)
        {
            // Showing gives the console row 450 pixels and enables its splitter; hiding collapses
            // the row to zero and locks the splitter.
            if (value)
            {
                rowConsole.MinHeight = 3.0;
                splitter2.IsEnabled = true;
                rowConsole.Height = new GridLength(450,GridUnitType.Pixel);
            }
            else
            {
                splitter2.IsEnabled = false;
                rowConsole.MinHeight = 0;
                rowConsole.Height = new GridLength(0);
            }
        }

        public bool ShowHelp
        {
            get { return _showHelp;}
            set
            {
                if (_showHelp == value)
                {
                    return;
                }
                _showHelp = value;
                OnPropertyChanged("ShowHelp");
            }
        }

        /// <summary>
        /// Returns "auto" unless UseHttpsProxy is on and UseAutoProxy is off; for example, server
        /// "proxy" and port 8080 yield "proxy:8080".
        /// </summary>
        private string GenerateProxyConfig() {
            if (!App.Settings.UseHttpsProxy) {
                return "auto";
            }
            if (App.Settings.UseAutoProxy) {
                return "auto";
            }
            return string.Format("{0}:{1}", App.Settings.ProxyServer, App.Settings.ProxyPort);
        }
        public CobrowseView()
        {
            _showHelp = App.Settings.CobrowseShowHelp;
            _console = new ObservableCollection<CobrowseLogItem>();

            InitializeComponent();

            console.ItemsSource = _console;
			cmdClearConsole.Click += (param0, param1) => ClearConsole();

			try
			{
				// If this throws, the error is logged and _session stays null, so SetWebControl
				// gives its controls no session.
				_session = WebCore.CreateWebSession(new WebPreferences()
				{
                    AllowInsecureContent = true,
				    ProxyConfig = GenerateProxyConfig(),
					WebAudio = false,
					WebSecurity = false
				});
			}
			catch (Exception exc)
			{
				Log.Error(exc, "CobrowseView", "Cannot create new web session");
			}
            // Each IsVisible change is logged to the console; the handler is removed again in
            // Dispose.
            DependencyPropertyDescriptor.FromProperty(IsVisibleProperty, typeof(UserControl)).AddValueChanged(this, OnVisibilityChanged);

            if (App.Settings.CobrowsePreloading)
            {
                // With preloading on, the control is built right away instead of waiting for the
                // view to be selected or for the visitor to become current.
                App.Miscalenious.DoOnUIThreadAsync(InitializeControl);
            }
            App.Visitors.CurrentVisitorChanged += CurrentVisitorChanged;

            // Registered with handledEventsToo set to true, so F12 toggles the console even when a
            // child control has already handled the key.
            AddHandler(PreviewKeyDownEvent, new KeyEventHandler(control_PreviewKeyDown), true);

            SizeChanged += (param0, param1) =>
            {
                // Below 700 pixels of width the button labels are hidden; the redirect and help
                // labels are restored from the values kept in their Tag.
                var visibility = ActualWidth > 700 ? Visibility.Visible : Visibility.Collapsed;
                rbFollow.ContentVisibility = visibility;
                rbHighlight.ContentVisibility = visibility;
                if (visibility == Visibility.Visible)
                {
                    rbRedirect.Content = rbRedirect.Tag;
                    rbHelp.Content = rbHelp.Tag;
                }
                else
                {
                    rbRedirect.Content = null;
                    rbHelp.Content = null;
                }
            };
        }

        /// <summary>
        /// Builds the browser only if none exists, but always resyncs with the current visitor
        /// afterwards.
        /// </summary>
        private void SetWebControl()
        {
            if (_web == null)
            {
                Log.Information("CobrowseView", "Set cobrowse for visitor at " + (Visitor == null ? "null" : Visitor.CurrentUrl));
                _web = new Web
                {
                    MinWidth = 300,
                    MinHeight = 400
                };
                // A disposed or missing session is skipped, leaving WebSession unassigned.
                if (_session != null)
                {
                    if (!_session.IsDisposed)
                    {
                        _web.WebSession = _session;
                    }
                }
                _web.OnStateChanged += OnStateChanged;
                _web.ConsoleMessage += AddConsoleMessage;
                _web.Visitor = Visitor;
                _web.ZoomChanged = zoom_Changed;
                _web.PreviewKeyUp += OnWebOnPreviewKeyUp;
                IsSelectedUpdated();
            }

            // We should fire it every time, as old web control will not reflect the change properly when we disposed and returned back.
            CurrentVisitorChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised by the browser control so the follow and highlight toggles and the redirect
        /// button reflect its state.
        /// </summary>
        private void OnStateChanged(bool following, bool highlighting, bool isRedirectEnabled)
        {
            rbFollow.IsChecked = following;
            rbHighlight.IsChecked = highlighting;
            rbRedirect.IsEnabled = isRedirectEnabled;
        }

        /// <summary>
        /// Detaches the control from both holders and unhooks every handler before disposing it, so
        /// nothing keeps the disposed control reachable.
        /// </summary>
        private void ClearWebControl()
        {
            Log.Verbose("CobrowseView","ClearWebControl");
            webControlHolder.Content = null;
            if (_web != null)
            {
                App.Browser.PreviewHolder.Children.Remove(_web);
                _web.ZoomChanged = null;
                _web.OnStateChanged -= OnStateChanged;
                _web.ConsoleMessage -= AddConsoleMessage;
                _web.Source = null;
                _web.WebSession = null;
                _web.PreviewKeyUp -= OnWebOnPreviewKeyUp;
                _web.Dispose();
                _web = null;
            }
        }

        private void OnVisibilityChanged(object sender, EventArgs e)
        {
            AddConsoleMessage("Visibility changed", CobrowseLogType.DesktopMessage);
        }

        #region Online/Offline events for the visitors

        /// <summary>
        /// When this visitor becomes current, InitializeControl may only queue creation, so the
        /// first SetPreviewCobrowse call can receive null. SetWebControl calls this method again
        /// after it creates the control, and that call passes the real control.
        /// </summary>
        private void CurrentVisitorChanged(object sender, EventArgs e)
        {
            IsCurrent = Visitor == App.Visitors.Current;
            if (IsCurrent)
            {
                if (_web == null)
                {
                    InitializeControl();
                }
                App.Browser.SetPreviewCobrowse(_web);
            }
            else
            {
                App.Browser.ClearPreviewCobrowse(_web);
				if (!IsSelected)
				{
					// The control survives only while selected, or when both preview and
					// preloading are enabled; otherwise it is disposed.
					if (!App.Settings.CobrowsePreview || !App.Settings.CobrowsePreloading)
					{
						ClearWebControl();
					}
				}
            }
        }

        public bool IsCurrent
        {
            get { return _isCurrent; } 
            set
            {
                if (value == _isCurrent)
                {
                    return;
                }
                _isCurrent = value;
                OnPropertyChanged("IsCurrent");
            }
        }

        #endregion
        #region Web Control Initialization

        public void InitializeControl()
        {
            // Returns early only when a control exists and the view is initialized, so a torn-down
            // view runs again and registers usage again.
            if (_web != null && _initialized)
            {
                return;
            }
            // With the browser disabled in settings, nothing is created and _initialized stays
            // false.
            if (!App.Settings.BrowserEnabled)
            {
                return;
            }
            AddConsoleMessage("Initializing control", CobrowseLogType.DesktopMessage);
            _initialized = true;

            App.BusinessLog.Cobrowse.RegisterUsage();
            SetVisitor();
        }

        #endregion

        /// <summary>
        /// The custom script is kept in the control's Tag. F3 opens an editor on it, and both
        /// editor callbacks store and run the edited script, the second one also logging any
        /// execution error. F4 reruns the stored script.
        /// </summary>
        private void OnWebOnPreviewKeyUp(object s, KeyEventArgs e)
        {
            {
                var browser = (WebControl) s;
                if (e.Key == Key.F3)
                {
                    var currentScript = (string) browser.Tag;
                    EditMessageWindow.Show(currentScript, savedScript =>
                    {
                        browser.Tag = savedScript;
                        browser.ExecuteJavascript((string)browser.Tag);
                    }, appliedScript =>
                    {
                        browser.Tag = appliedScript;
                        browser.ExecuteJavascript((string) browser.Tag);
                        var error = browser.GetLastError();
                        if (error != Error.None)
                        {
                            Log.Error("CobrowseView", "Error while executing custom script: " + error);
                        }
                    });
                }
                else if (e.Key == Key.F4)
                {
                    browser.ExecuteJavascript((string)browser.Tag);
                }
            }
        }

        /// <summary>
        /// Runs the command line as JavaScript only on Ctrl+Enter; the key is marked handled so no
        /// newline is inserted.
        /// </summary>
        private void commandLine_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_web == null)
            {
                return;
            }
            var isCtrl = e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl);
            if (e.Key != Key.Return || !isCtrl)
            {
                return;
            }
            e.Handled = true;
            
            try
            {
                // Line breaks are replaced by spaces so a multi-line entry runs as a single line.
                var value = _web.ExecuteJavascriptWithResult(commandLine.Text.Replace("\r\n"," "));
                if (value.IsNull)
                {
                    return;
                }
                AddConsoleMessage((string)value, CobrowseLogType.DesktopMessage);
            }
            catch (Exception exc)
            {
                // Script failures are shown in the console instead of propagating out of the key
                // handler.
                AddConsoleMessage(string.Format(">>> Error: {0}\r\n", exc.Message), CobrowseLogType.DesktopMessage);
            }
        }

        #region Logging portion

        private void AddConsoleDesktopMessage(string message)
        {
            AddConsoleMessage(message, CobrowseLogType.DesktopMessage);
        }

        private void AddConsoleMessage(string message)
        {
            AddConsoleMessage(message, CobrowseLogType.ScriptMessage);
        }

        private void AddConsoleError(string message)
        {
            AddConsoleMessage(message, CobrowseLogType.ScriptError);
        }

        /// <summary>
        /// Does nothing outside debug mode. When the 201st entry is added, the oldest one at index
        /// 0 is removed, so the list keeps the newest 200.
        /// </summary>
        private void AddConsoleMessage(string message, CobrowseLogType type)
        {
            if (!App.Debug.DebugMode)
            {
                return;
            }
            if (lastMessage == message)
            {
                return;
            }
            lastMessage = message;
            var item = new CobrowseLogItem { Text = message, Type = type };
            _console.Add(item);
            while (_console.Count > 200)
            {
                _console.RemoveAt(0);
            }
            // Scrolls only when the console is visible, so a hidden console does not scroll.
            if (console.IsVisible)
            {
                console.ScrollIntoView(item);
            }
        }

        /// <summary>
        /// Browser console events arrive as script messages formatted as text, then source and line
        /// number, for example "msg page.js:12".
        /// </summary>
        private void AddConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            AddConsoleMessage(
                string.Format("{0} {1}:{2}", e.Message, e.Source, e.LineNumber));
        }

        private void ClearConsole()
        {
            _console.Clear();
        }

        private void control_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                ShowConsole = !ShowConsole;
            }
        }
        #endregion

        #region Notification stuff

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion


        /// <summary>
        /// Order matters: handlers are detached before the browser is disposed, and the session is
        /// disposed last because the control used it. Any exception is reported instead of thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                grid.DataContext = null;
                DependencyPropertyDescriptor.FromProperty(IsVisibleProperty, typeof(UserControl)).RemoveValueChanged(this, OnVisibilityChanged);
                App.Visitors.CurrentVisitorChanged -= CurrentVisitorChanged;
                ClearWebControl();
                if (_session != null && !_session.IsDisposed)
                {
                    _session.Dispose();
                }
                _session = null;
            }
            catch (Exception e)
            {
                ExceptionManager.Error(e, "CobrowseView", "Error while disposing");
            }
        }

        private void NavigateToFinances(object sender, RoutedEventArgs e)
        {
            Utils.OpenLink("cabinet_url/finances");
        }

        private void console_keydown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Copies the selected entries, or every entry when SelectedItems is null, as
                // "type<TAB>text" lines joined by newlines.
                var x = console.SelectedItems ?? console.Items;
                var strings =
                    x.Cast<CobrowseLogItem>()
                        .Select(c => string.Format("{0}\t{1}", c.Type, c.Text));
                var s = string.Join("\n", strings);
                Clipboard.SetText(s);
            }
        }

        private void RbFollow_OnClick(object sender, RoutedEventArgs e)
        {
            if (_web == null)
            {
                return;
            }
            _web.Follow();
        }

        private void RbHighlight_OnClick(object sender, RoutedEventArgs e)
        {
            if (_web == null)
            {
                return;
            }
            App.BusinessLog.Hightlight.RegisterUsage();
            _web.Highlight();
        }

        private void rbRedirect_ItemClick(object sender, RoutedEventArgs e)
        {
            if (_web == null)
            {
                return;
            }
            // Usage is counted before the confirmation dialog, so a redirect cancelled there is
            // still counted.
            App.BusinessLog.VisitorRedirect.RegisterUsage();
            if (App.Settings.CobrowseShowRedirectConfirmation)
            {
                // The dialog callback turns the confirmation setting off, so later redirects skip
                // this dialog.
                var showIt = OptionalDialog.ShowDialog(
                    GetString.Get("msg_cobr_redirectConfirmationTitle"),
                    GetString.Get("msg_cobr_redirectConfirmation"),
                    () => App.Settings.CobrowseShowRedirectConfirmation = false);
                if (!showIt)
                {
                    return;
                }
            }
            _web.Redirect();
        }

        private void rbHelp_ItemClick(object sender, RoutedEventArgs e)
        {
            App.Browser.ShowHelp();
        }

        private void cmdZoomIn_Clicked(object sender, RoutedEventArgs e)
        {
            if (_web == null)
            {
                return;
            }
            // The 1.1 factor is truncated to an int and capped at 500, and results within 10 of
            // 100 snap to 100. For example, 85 becomes 93 and then 100, while 100 becomes 110.
            var newZoom = (int)Math.Min(_web.Zoom * 1.1, 500);
            if (Math.Abs(newZoom - 100) < 10)
            {
                newZoom = 100;
            }
            _web.Zoom = newZoom;
            zoom_Changed();
        }

        private void zoom_Changed()
        {
            if (_web == null)
            {
                return;
            }
            // Also assigned to the control's ZoomChanged. The plus glyph shows "no_more_zoom" at
            // 500 or more and "inactive" at 100 or less; the minus glyph shows "no_more_zoom" at
            // 28 or less and "inactive" at 100 or more.
            var zoomIn = _web.Zoom >= 500 ? "no_more_zoom" : _web.Zoom <= 100 ? "inactive" : "zoomed_inactive";
            var zoomOut = _web.Zoom <= 28 ? "no_more_zoom" : _web.Zoom >= 100 ? "inactive" : "zoomed_inactive";
            cmdZoomIn.Glyph = new BitmapImage(new Uri("pack://application:,,,/Media/Images/Cobrowse/zoom/plus_" + zoomIn + ".png", UriKind.RelativeOrAbsolute));
            cmdZoomOut.Glyph = new BitmapImage(new Uri("pack://application:,,,/Media/Images/Cobrowse/zoom/minus_" + zoomOut + ".png", UriKind.RelativeOrAbsolute));
        }

        private void cmdZoomOut_Clicked(object sender, RoutedEventArgs e)
        {
            if (_web == null)
            {
                return;
            }
            // Divides by 1.1 with a floor of 28, then applies the same snap to 100. For example,
            // 110 becomes 100 and 30 becomes 28.
            var newZoom = (int)Math.Max(_web.Zoom / 1.1, 28);
            if (Math.Abs(newZoom - 100) < 10)
            {
                newZoom = 100;
            }
            _web.Zoom = newZoom;
            zoom_Changed();
        }
    }
}
