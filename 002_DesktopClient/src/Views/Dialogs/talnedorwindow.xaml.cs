/*
 * Hosts an embedded web page in a non-modal window that is hidden instead of closed, so a single
 * window and web control are reused. Show does nothing while IsOpen is set, reloads and shows the
 * existing hidden window if there is one, and otherwise creates it. The web control and its
 * session are created lazily once the window has loaded, with a proxy setting taken from the
 * application settings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Awesomium.Core;
using Awesomium.Windows.Controls;
using DesktopClient.Controls;
using DesktopClient.Model;


namespace DesktopClient.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for TalneDorWindow.xaml
    /// </summary>
    public partial class TalneDorWindow : RhWindow
    {
        private static TalneDorWindow window;
        /// <summary>
        /// Set when the window is constructed and cleared when it is hidden; Show checks it to
        /// ignore repeated requests.
        /// </summary>
        public static bool IsOpen;

        private static WebControl _web;
        private static double _left;
        private static double _top;
        private static double _width;
        private static double _height;
        private static bool _positionSaved;

        public static void Show(Action callback)
        {
            if (IsOpen)
            {
                return;
            }

            if (window!=null)
            {
                window.Reopen();
                return;
            }

            window = new TalneDorWindow();
            // The handler is attached only when the window is created, so the callback runs each
            // time the window becomes invisible.
            window.IsVisibleChanged += (s, e) => { if (!(bool)e.NewValue) callback(); };
            window.Show();
        }
        private void Reopen()
        {
            // Reloads the existing page before showing the hidden window again.
            if (_web!=null)
                _web.Reload(false);
            Show();
        }


        protected TalneDorWindow()
        {
            IsOpen = true;
            InitializeComponent();
            if (_positionSaved)
            {
                Left = _left;
                Top = _top;
                Width = _width;
                Height = _height;
            }
            // Deferred through the dispatcher so the web control is built after the Loaded
            // handling finishes.
            Loaded+=(s,e)=>Dispatcher.BeginInvoke(new Action(ShowHelper));
        }
        private void ShowHelper()
        {
            if (_web == null)
            {
                _web = new WebControl();
                // Browser session data is stored under the ApplicationData folder in
                // TalneDor\LocalHelper.
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                folder = Path.Combine(folder, "TalneDor");
                folder = Path.Combine(folder, "LocalHelper");
                // Creating a session on the data folder can fail, for example when another running
                // instance is using it, as the log message says. In that case a session without a
                // data folder is created with the same preferences.
                try
                {
                    _web.WebSession = WebCore.CreateWebSession(folder, new WebPreferences()
                                                                           {
                                                                               Plugins = false,
                                                                               ProxyConfig = GenerateProxyConfig(),
                                                                               WebAudio = true
                                                                               
                                                                           });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "TalneDorWindow", "Another instance of talnedor has opened online help window", "");
                    _web.WebSession = WebCore.CreateWebSession(
                        new WebPreferences()
                        {
                            Plugins = false,
                            ProxyConfig = GenerateProxyConfig(),
                            WebAudio = true
                        });
                }
                
                // Pages that ask for a new window are opened through Utils.OpenLink with their
                // target address instead of inside the control.
                _web.ShowCreatedWebView+=OnWebOnShowCreatedWebView;
                
            }
            // The page address carries the application language as a query parameter.
            _web.Source = new Uri(string.Format("http://web.livechat-service.example/chat/index.html?c=rhlp&standalone&desktop&lang={0}", App.Language), UriKind.Absolute);
            contentHolder.Content = _web;
        }
        /// <summary>
        /// Returns the proxy as host:port only when the HTTPS proxy is on and automatic proxy
        /// detection is off; otherwise it returns "auto".
        /// </summary>
        private string GenerateProxyConfig()
        {
            if (!App.Settings.UseHttpsProxy)   
                return "auto";
            if (App.Settings.UseAutoProxy)
                return "auto";
            return string.Format("{0}:{1}",App.Settings.ProxyServer,App.Settings.ProxyPort);
        }

        private static void OnWebOnShowCreatedWebView(object s, ShowCreatedWebViewEventArgs e)
        {
            Utils.OpenLink(e.TargetURL.AbsoluteUri);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            _left = Left;
            _top = Top;
            _width = Width;
            _height = Height;
            _positionSaved = true;
            IsOpen = false;
            // Cancelling the close and hiding the window keeps both the window and the web control
            // alive for reuse; hiding also triggers the callback passed to Show.
            e.Cancel = true;
            Hide();
        }
    }
}
