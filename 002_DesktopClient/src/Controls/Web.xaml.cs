/*
 * Hosts an offscreen Awesomium browser view that loads a co-browsing page for one Visitor and
 * passes data between that page and the visitor. Setting the Visitor property unsubscribes from
 * the previous visitor, subscribes to the new visitor's events and loads a page chosen by server
 * kind and by the visitor's URL scheme. When a document is ready, the code gets or creates a
 * window.rhDesktop object in the page, writes host values into it and binds host callbacks on it.
 * Through those callbacks the page sends messages, information, state changes, redirect
 * confirmations and stylesheet requests. Visitor events flow back as script calls on rhDesktop,
 * mostly through ExecuteScript, which does nothing while the view is not ready.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Awesomium.Core;
using Awesomium.Windows.Controls;
using DesktopClient.Classes;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Network;
using DesktopClient.Properties;
using DesktopClient.View;
using JetBrains.Annotations;

namespace DesktopClient.Controls {
    /// <summary>
    /// Browser
    /// </summary>
    [RelatedFile("Web.xaml")]
    public class Web : WebControl {      
        private FontFamily _font = new FontFamily("Times New Roman");

        /// <summary>
        /// The URL of frame #2, recorded when that frame finishes loading; Redirect passes it to
        /// the page when it is set.
        /// </summary>
        private Uri frameUrl;

        /// <summary>
        /// Raised after each Ctrl+wheel zoom change.
        /// </summary>
        public Action ZoomChanged;

        /// <summary>
        /// A new identifier created for each instance in the constructor.
        /// </summary>
        public Guid Id;

        public string VisitorId;

        private JSObject _rhDesktop;

        /// <summary>
        /// Page addresses: the test-server pair is used when the connection is a test server, and
        /// within each pair the https address is used when the visitor's current URL is https.
        /// </summary>
        private static readonly Uri SafeTestUri = new Uri("https://staging.client.example/desktop3/index.html");

        private static readonly Uri NormalTestUri = new Uri("http://staging.client.example/desktop3/index.html");

        private static readonly Uri SafeUri = new Uri("https://client.example/desktop3/index.html");

        private static readonly Uri NormalUri = new Uri("http://client.example/desktop3/index.html");

        public static readonly DependencyProperty VisitorProperty = DependencyProperty.Register(
            "Visitor", typeof (Visitor), typeof (Web), new PropertyMetadata(VisitorCallback));
        /// <summary>
        /// Shared by every instance. Keyed by stylesheet URL, each entry holds the download time
        /// and the downloaded content.
        /// </summary>
        private static readonly Dictionary<string, Tuple<DateTime, string>> _styleCache = new Dictionary<string, Tuple<DateTime, string>>();

        public Web()
        {
            Focusable = false;
            ViewType = WebViewType.Offscreen;
            FontFamily = _font;

            Id = Guid.NewGuid();

            Log.Verbose("Web", "Web.ctor()");

            CertificateError += (s, e) =>
                                    {
                                        // Certificate errors are handled modally and are not
                                        // ignored, so the failing load is not continued
                                        // automatically.
                                        e.Handled = EventHandling.Modal;
                                        e.Ignore = false;
                                    };

            ShowContextMenu += (s, e) =>
                                   {
                                       // Marks every context-menu request as handled for this
                                       // view.
                                       e.Handled = true;
                                   };

            LoginRequest += (s, e) =>
                                {
                                    // Proxy credentials from settings are supplied only when the
                                    // HTTPS proxy setting is on; otherwise the login request is
                                    // left unhandled.
                                    if (App.Settings.UseHttpsProxy) {
                                        e.Username = App.Settings.ProxyUserName;
                                        e.Password = App.Settings.ProxyUserPassword;
                                        e.Handled = EventHandling.Modal;
                                    }
                                };

            LoadingFrame += (s, e) => Log.Information("Web", "Loading frame #" + e.FrameId + ": " + e.Url);
            LoadingFrameComplete += (s, e) => {
                                        // Only frame #2's completed URL is kept, for later use by
                                        // Redirect.
                                        if (e.FrameId == 2)
                                            frameUrl = e.Url;
                                        Log.Information("Web", "Loading frame #" + e.FrameId + " complete " + e.Url);
                                    };
            LoadingFrameFailed += (s, e) => Log.Error("Web", "Loading frame #" + e.FrameId + " failed: " + e.ErrorCode + " " + e.ErrorDescription + " " + e.Url);

            PreviewMouseWheel += OnMouseWheel;
            // A right-button press resets the zoom.
            PreviewMouseRightButtonDown += (param0, param1) => ResetZoom();

            // App.Visitors reaches this view through a WeakEventListener rather than through a
            // direct handler. On each change of the current visitor it recalculates focusability.
            var weakListener = new WeakEventListener<Web, VisitorHelper, EventArgs>(this, App.Visitors);
            weakListener.OnEventAction = (i, s, e) => i.UpdateFocusability();
            App.Visitors.CurrentVisitorChanged += weakListener.OnEvent;

            // Focusability can only be set once the presenter exists, so it is recalculated when
            // the native view is initialized.
            NativeViewInitialized += (param0, param1) => UpdateFocusability();
        }

        /// <summary>
        /// Либо это выделенное или текущее, либо вообще пусто и только если Presenter = WebViewPresenter
        /// </summary>
        private void UpdateFocusability()
        {
            var presenter = Presenter as WebViewPresenter;
            if (presenter == null)
                return;
            // Only the view showing the current visitor can take focus; with no visitor it is not
            // focusable.
            presenter.Focusable = Visitor != null && App.Visitors.Current == Visitor;
        }

        /// <summary>
        /// Изменение масштаба по колесику + ctrl
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;

            // The wheel delta becomes a multiplier: Delta/100 when scrolling up, 100/|Delta| when
            // scrolling down. With Delta 120 the zoom goes from 100 to 120. With Delta -120 it
            // goes from 120 to (int)(120 x 0.833) = 99.
            var change = e.Delta > 0 ? e.Delta/100.0 : -100/(double)e.Delta;
            // The result is truncated and clamped to the range 28 to 500.
            var zoom = Math.Min(Math.Max(28, (int) (Zoom*change)), 500);
            // Values from 91 to 109 snap to exactly 100, so the 99 from the example above becomes
            // 100.
            if (Math.Abs(zoom - 100) < 10)
                zoom = 100;
            Zoom = zoom;
            if (ZoomChanged != null)
                ZoomChanged();
        }

        /// <summary>
        /// Handlers are removed from the old visitor before the new visitor is set up, so one view
        /// never receives events from two visitors.
        /// </summary>
        private static void VisitorCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var web = (Web) d;
            var visitor = e.OldValue as Visitor;
            if(visitor != null)
                web.ClearVisitor(visitor);
            visitor = e.NewValue as Visitor;
            if(visitor != null)
                web.SetVisitor(visitor);
        }

        public Visitor Visitor
        {
            get { return (Visitor) GetValue(VisitorProperty); }
            set { SetValue(VisitorProperty, value); }
        }

        /// <summary>
        /// Detaches from the visitor before disposing, so the visitor's events stop calling this
        /// view and the visitor's mouse toggle is switched off.
        /// </summary>
        public void Dispose()
        {
            if (Visitor != null)
                ClearVisitor(Visitor);
            Visitor = null;
            base.Dispose();
        }

        /// <summary>
        /// Each handler is removed before it is added, so setting the same visitor again does not
        /// subscribe twice.
        /// </summary>
        private void SetVisitor([NotNull] Visitor visitor)
        {
            visitor.PropertyChanged -= OnVisitorPropertyChanged;
            visitor.PropertyChanged += OnVisitorPropertyChanged;
            visitor.MouseDataReceived -= DataReceived;
            visitor.MouseDataReceived += DataReceived;

            visitor.CobrowseDataReceived -= MessageReceived;
            visitor.CobrowseDataReceived += MessageReceived;

            visitor.VisitorIfOfflineThoughServerDoesntKnowThat -= VisitorIfOfflineThoughServerDoesntKnowThat;
            visitor.VisitorIfOfflineThoughServerDoesntKnowThat += VisitorIfOfflineThoughServerDoesntKnowThat;

            // A null current URL counts as non-https.
            var isHttps = visitor.CurrentUrl != null && visitor.CurrentUrl.StartsWith("https://");
            if (App.Connection.IsTestServer)
                Source = isHttps ? SafeTestUri : NormalTestUri;
            else
                Source = isHttps ? SafeUri : NormalUri;
            // Reloads the page in every case, even when Source already had the chosen address.
            Reload(true);
        }

        private void ClearVisitor(Visitor visitor)
        {
            visitor.PropertyChanged -= OnVisitorPropertyChanged;
            visitor.MouseDataReceived -= DataReceived;
            visitor.CobrowseDataReceived -= MessageReceived;
            visitor.VisitorIfOfflineThoughServerDoesntKnowThat -= VisitorIfOfflineThoughServerDoesntKnowThat;

            // Switches the visitor's mouse toggle off when this view stops showing the visitor.
            visitor.ToggleMouse(false);
        }

        protected override void OnDocumentReady(UrlEventArgs e)
        {
            base.OnDocumentReady(e);
            // rhDesktop callbacks must be bound on each newly loaded document, so this runs after
            // every document-ready event.
            SetCallbacks();
        }

        private void SetCallbacks()
        {
            // Reuses window.rhDesktop if the page already defined it, otherwise creates an empty
            // object. The returned object is where the host callbacks are bound.
            _rhDesktop =
                (JSObject)
                ExecuteJavascriptWithResult("(function(){\tif (window.rhDesktop === undefined) window.rhDesktop = {};  return window.rhDesktop;})()");
            ExecuteJavascript(@"rhDesktop.language = '" + App.Language + @"';");

            if (Visitor != null)
                ExecuteJavascript(@"rhDesktop.vid = '" + EscapeJs(Visitor.Jid.UserName) + @"';");

            // Each name becomes a method on rhDesktop that the page calls, invoking the matching
            // Do handler. The false argument means the page gets no return value.
            _rhDesktop.Bind("sendMessage", false, DoSendMessage);
            _rhDesktop.Bind("pushInformation", false, DoPushInformation);
            _rhDesktop.Bind("confirmRedirect", false, DoConfirmHighlightRedirect);                   
            _rhDesktop.Bind("stateChanged", false, DoStateChanged);
            _rhDesktop.Bind("loadStyleSheet", false, DoLoadStyleSheet);

            if (Visitor != null) {
                UpdateVisitorChatState();                   
                var url = Visitor.CurrentUrl;
                {
                    // The current URL is read now but sent to the page on a later dispatcher pass.
                    Dispatcher.BeginInvoke((Action) (() => VisitorCurrentUrlChanged(url)));
                }
            }
        }
        
        private void UpdateVisitorChatState()
        {            
            if (Visitor == null)
                return;
            // Sends the chat state as its lowercase enum name, for example 'offline'.
            var script = string.Format("rhDesktop.visitorState('{0}');", Visitor.ChatState.ToString().ToLower());
            ExecuteScript(script);
        }

        public void ExecuteScript(string script)
        {
            try {
                // Script is skipped unless the view is fully usable. Failures are logged and not
                // rethrown, so callers do not need to check the view's state.
                if (IsCrashed || !IsDocumentReady || !IsInitialized || !IsLive || !IsProcessCreated)
                    return;
                ExecuteJavascript(script);
            } catch (Exception e) {
                Log.Warning(e, "Web", "Error while executing script " + script);
            }
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted script literal. Backslashes are doubled first,
        /// so the escapes added afterwards are not doubled again. For example, a'b becomes a\'b,
        /// and null becomes an empty string.
        /// </summary>
        private static string EscapeJs(string value)
        {
            if (value == null)
                return "";
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// The type name is parsed case-insensitively. Mouse and Cobrowse both send a Cobrowse
        /// message, and Partial and Typing both send Typing. A name that does not parse throws, and
        /// the catch logs it as a warning.
        /// </summary>
        private void OnSendMessage(string strType, string body, bool store)
        {
            if (Visitor == null)
                return;
            try {
                var msgType = (RhMessageType)Enum.Parse(typeof(RhMessageType), strType, true);                
                switch (msgType) {
                    case RhMessageType.Mouse:
                    case RhMessageType.Cobrowse:                        
                        Visitor.SendMessage<Cobrowse>(body, false, store);
                        break;
                    case RhMessageType.Normal:                        
                        Visitor.SendMessage<TextMessage>(body, false, store);                       
                        break;
                    case RhMessageType.Partial: 
                    case RhMessageType.Typing:                      
                        Visitor.SendMessage<Typing>(body, false, store);            
                        break;
                    case RhMessageType.Invitation:                      
                        Visitor.SendMessage<Invitation>(body, false, store);                        
                        break;
                    case RhMessageType.Information:
                        Visitor.SendMessage<Information>(body, false, store);
                        break;
                    case RhMessageType.Command:
                        Visitor.SendMessage<CommandNotification>(body, false, store);
                        break;
                    default:                        
                        Log.Critical("Cobrowser", "Unknown type in BrowserHelper.SendMessageCallback: " + msgType);                        
                        break;
                }
            } catch (Exception e) {
                Log.Warning(e, "Javascript", null, null);
            }
        }

        /// <summary>
        /// The page passes the type and body, plus an optional third argument; only the string "1"
        /// sets store.
        /// </summary>
        private void DoSendMessage(object sender, JavascriptMethodEventArgs e)
        {
            var strType = e.Arguments[0].ToString().ToLower();
            JSValue strBody = e.Arguments[1];
            var store = e.Arguments.Length > 2 && (string) e.Arguments[2] == "1";
            OnSendMessage(strType, (string) strBody, store);
        }

        private void DoPushInformation(object sender, JavascriptMethodEventArgs e)
        {
            if (Visitor == null)
                return;
            // The first argument is passed to the visitor as a string.
            Visitor.PushInformation((string) e.Arguments[0], true);
        }

        private void DoConfirmHighlightRedirect(object sender, JavascriptMethodEventArgs e)
        {
            // Without the confirmation setting the redirect is approved at once. Otherwise the
            // dialog decides, and the callback given to it turns the setting off for later
            // requests.
            var result = true;
            if (App.Settings.CobrowseShowHighlightConfirmation)
                result = OptionalDialog.ShowDialog(
                    GetString.Get("msg_cobr_highlightConfirmationTitle"),
                    GetString.Get("msg_cobr_highlightConfirmation"),
                    () => App.Settings.CobrowseShowHighlightConfirmation = false
                    );

            // The answer always goes back to the page through rhDesktop.redirectResult, even when
            // no dialog was shown.
            var script = string.Format("rhDesktop.redirectResult({0});", result ? "true" : "false");
            ExecuteScript(script);
        }

        private void DoStateChanged(object sender, JavascriptMethodEventArgs e)
        {
            // The first two arguments are read as booleans. The third is optional: when the page
            // sends only two arguments, highlighting counts as on.
            var hasHighlighting = e.Arguments.Count() <= 2 || ((bool) e.Arguments[2]) == true;            
            if (OnStateChanged != null)
                OnStateChanged((bool) e.Arguments[0], (bool) e.Arguments[1], hasHighlighting);
        }

        private void DoLoadStyleSheet(object sender, JavascriptMethodEventArgs e) {
            // The content is Base64-encoded UTF-8, so any stylesheet text fits in a single-quoted
            // script literal without escaping. The URL is escaped.
            var setStylesheet = new Action<string, string>((url, content) => {
                var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
                ExecuteScript($"rhDesktop.styleSheetContent('{EscapeJs(url)}', '{encoded}')");
            });

            string urlString, cookies;
            Uri uri;

            try {
                urlString = e.Arguments[0].ToString();
                // The second argument holds the cookies; when it is missing or null an empty
                // Cookie header is sent.
                cookies = e.Arguments.Length > 1 ? (string) e.Arguments[1] ?? "" : "";
                uri = new Uri(urlString);
                // Only http or https addresses that are not loopback are downloaded; any other
                // address is logged and the request is dropped.
                if ((uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.IsLoopback) {
                    Log.Information("Web", "Stylesheet address not allowed: " + urlString);
                    return;
                }

                var webc = App.Connection.CreateWebClient();
                webc.Headers.Add("User-Agent", "Mozilla/5.0 (Windows NT 6.3; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/34.0.1847.131 Safari/537.36");
                webc.Headers.Add("Cookie", cookies);

                // The completion handler identifies the request by the UserState given to
                // DownloadStringAsync, which is the original URL string. The handler disposes the
                // client after success and after failure alike.
                webc.DownloadStringCompleted += (s, args) => {
                    try {
                        var url = (string) args.UserState;
                        if (args.Error == null) {
                            // The content is stored with its download time before it is sent to
                            // the page.
                            _styleCache[url] = new Tuple<DateTime, string>(DateTime.Now, args.Result);
                            setStylesheet(url, args.Result);
                        } else {
                            Log.Information(args.Error, "Web", "Could not load stylesheet from " + url);
                        }
                    } catch (Exception error) {
                        Log.Error(error, "Web", "Could not send stylesheet results to rhDesktop");
                    }

                    webc.Dispose();
                };
                // The download runs asynchronously; an invalid URI or a setup error is caught
                // below and logged.
                webc.DownloadStringAsync(uri, urlString);
            } catch (Exception error) {
                Log.Error(error, "Web", "Could not download stylesheet " + (e.Arguments.Length > 0 ? e.Arguments[0].ToString() : "none"));
            }
        }

        private void OnVisitorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only CurrentUrl and ChatState changes are passed on, and both are sent to the page
            // on the UI thread asynchronously. The URL is captured before the hand-off.
            if(e.PropertyName == "CurrentUrl") {
                var visitor = (Visitor) sender;
                var url = visitor.CurrentUrl;
                {
                    App.Miscalenious.DoOnUIThreadAsync(() => VisitorCurrentUrlChanged(url));
                }
            } else if(e.PropertyName == "ChatState") 
                App.Miscalenious.DoOnUIThreadAsync(UpdateVisitorChatState);
        }

        private void VisitorIfOfflineThoughServerDoesntKnowThat(object sender, EventArgs e)
        {
            if (!IsDocumentReady || IsCrashed || !IsLive) return;
            // Tells the page that the visitor is offline, using the same visitorState call as
            // UpdateVisitorChatState.
            ExecuteScript(string.Format("rhDesktop.visitorState('offline');"));
        }

        private void VisitorCurrentUrlChanged([NotNull] string url)
        {
            // Calls ExecuteJavascript directly and checks a smaller set of readiness conditions
            // than ExecuteScript; script failures here are not caught.
            if (!IsDocumentReady || IsCrashed || !IsLive) return;
            ExecuteJavascript(string.Format("rhDesktop.currentUrl = '{0}'", EscapeJs(url)));
        }

        private void MessageReceived(object sender, VisitorCobrowseEventArgs e)
        {
            var message = e.Data;
            // The data is Base64-encoded UTF-8, so the page receives it unchanged whatever quotes
            // or line breaks it contains.
            message = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));
            ExecuteScript(string.Format("rhDesktop.messageReceived('{0}');", message));
        }

        private void DataReceived(object sender, VisitorCobrowseEventArgs e) {
            // The data is escaped into a string literal, and the page parses it as JSON.
            ExecuteScript(string.Format("rhDesktop.moveMouse(JSON.parse('{0}'));", EscapeJs(e.Data)));
        }

        public void Redirect()
        {
            // Passes the recorded frame #2 URL when one exists; otherwise calls redirect with no
            // argument.
            ExecuteScript(frameUrl == null ? "rhDesktop.redirect();" : string.Format("rhDesktop.redirect('{0}');", EscapeJs(frameUrl.AbsoluteUri)));
        }

        public void Follow()
        {
            ExecuteScript("rhDesktop.follow();");
        }

        public void Highlight()
        {
            ExecuteScript("rhDesktop.highlight();");
        }

        /// <summary>
        /// Raised from the page's stateChanged callback with the first two arguments and the
        /// highlighting flag.
        /// </summary>
        public event Action<bool, bool, bool> OnStateChanged;
    }
}
