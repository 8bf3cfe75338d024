/*
 * Keeps one process-wide XMPP connection for the operator client. It builds a session from the
 * login settings, wires the session's events into handlers here, and turns incoming presence into
 * an observable State. The state the user asked for is held separately in _reloginState: the Go*
 * methods set it first, and timers, Login and Relogin replay it through SetStateToDemanded, so a
 * dropped connection comes back in the last chosen state. Outgoing packets go through Send,
 * SendAndForget or SendIQ, and message IDs are remembered so a reply can be mapped back to a
 * visitor. Login must run before sending, because SessionManager stays null until then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Input;
using System.Windows.Threading;
using Coversant.Proxy.Client;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Base.Dns;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.IQ;
using Coversant.SoapBox.Core.Message;
using Coversant.SoapBox.Core.Presence;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Network;
using DesktopClient.RemoteDiagnostics;
using DesktopClient.View;
using DesktopClient.ViewModel.Visitors;
using DesktopClient.XMPP.IQs;
using WeltaTra;
using Session = Coversant.SoapBox.Core.Session;
using TimeoutException = Coversant.SoapBox.Base.TimeoutException;

namespace DesktopClient.XMPP
{
    /// <summary>
    /// Singleton reached through Instance; the private constructor stops other copies.
    /// PropertyChanged is raised for State, DynamicState, IsConnecting, IsTestServer and
    /// ConnectionLogItems so UI bindings follow the connection.
    /// </summary>
    public class ConnectionHelper: INotifyPropertyChanged
    {
        /// <summary>
        /// Passed as the XMPP domain in the ConnectionOptions of every Login, whatever host name
        /// the user connects to.
        /// </summary>
        public readonly string XMPPDomain = "xmpp.livechat.example";
        /// <summary>
        /// Prefix on conflict error messages. OnConflictError strips it and shows the rest of the
        /// message, instead of the generic account-in-use text.
        /// </summary>
        const string ConflictTalneDorMark = "TalneDor:";

        public static readonly ConnectionHelper Instance = new ConnectionHelper();
        /// <summary>
        /// Maps an outgoing message ID to its recipient. _lastSentQueue records the same IDs in
        /// insertion order so the oldest entry can be evicted; the two must be changed together.
        /// </summary>
        readonly Dictionary<string, JabberID> _lastSentPackets = new Dictionary<string, JabberID>();
        readonly Queue<string> _lastSentQueue = new Queue<string>(); 
        /// <summary>
        /// Null before the first Login and after CloseSessionIfAny, which is why so many members
        /// check it before use.
        /// </summary>
        private SessionManager _sessionManager;
        private string _server;

        public string UserLogin { get; set; }
        public string UserPassword { get; set; }
        public IWebProxy Proxy;
        private bool _isConnecting;
        /// <summary>
        /// True while a Relogin-started Login is running; FailConnection ignores failures in that
        /// window, so a failing relogin does not also force GoOffline.
        /// </summary>
        private bool _relogging;
        public event EventHandler<EventArgs<AbstractMessagePacket>> MessageReceived;
        public event EventHandler<EventArgs<IQPacket>> IQReceived;
        public event EventHandler<EventArgs<MessageErrorPacket>> ErrorMessageReceived;
        /// <summary>
        /// State reported back by the server through presence, set only through the State property.
        /// </summary>
        private OnlineState _state = OnlineState.Offline;
        /// <summary>
        /// State the user demanded. Offline here means "do not reconnect" (see ShouldReconnect);
        /// any other value is re-applied after a relogin and on each presence timer tick.
        /// </summary>
        private OnlineState _reloginState = OnlineState.Offline;
        /// <summary>
        /// State set by the idle timer; null when the current state was not changed automatically.
        /// </summary>
        private OnlineState? _autoState;

        public event EmptyEventHandler Connected;
        public event EmptyEventHandler Disconnected;
        public event EmptyEventHandler ReloginFailed;

        private ConnectionHelper()
        {
            
        }

        public SessionManager SessionManager { get { return _sessionManager; } }
        /// <summary>
        /// Returns an empty string while there is no session or local user, and lower-cases the
        /// user name otherwise.
        /// </summary>
        public string UserName
        {
            get
            {
                if (_sessionManager == null || _sessionManager.LocalUser == null) return "";
                return (_sessionManager.LocalUser.UserName??"").ToLower();
            }
        }
        /// <summary>
        /// Full local JID text, lower-cased with the invariant culture; empty without a session.
        /// </summary>
        public string UserID
        {
            get
            {
                if (_sessionManager == null || _sessionManager.LocalUser == null) return "";
                return _sessionManager.LocalUser.ToString().ToLowerInvariant();
            }
        }
        public string LastUsedLogin { get; set; }
        public string Server
        {
            get
            {
                return _server;
            }
            set
            {
                if (_server == value)
                    return;

                _server = value;
            }
        }
        public int Port { get; set; }
        public TimeSpan ServerTimeShift { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public bool EnableQuickLogin { get; set; }
        /// <summary>
        /// True only when the manager and its session both exist and the session reports itself
        /// connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _sessionManager != null && _sessionManager.Session != null && _sessionManager.Session.IsConnected;
            }
        }

        /// <summary>
        /// Setting raises both IsConnecting and DynamicState, because DynamicState reads this flag.
        /// </summary>
        public bool IsConnecting
        {
            get { return _isConnecting; }
            set
            {
                if (_isConnecting == value)
                    return;

                _isConnecting = value;

                InvokePropertyChanged("IsConnecting");
                UpdateDynamicState();
            }
        }

        public NxServicesHelper Nx { get { return NxServicesHelper.Instance; } }

        /// <summary>
        /// Backed directly by the settings: a change is saved at once, and setting the current
        /// value again neither saves nor notifies.
        /// </summary>
        public bool IsTestServer
        {
            get
            {
                return App.Settings.UseTesting;
            }
            set
            {
                if (value == App.Settings.UseTesting)
                    return;

                  App.Settings.UseTesting = value;
                  App.Settings.Save();

                  InvokePropertyChanged("IsTestServer");
            }
        }

        /// <summary>
        /// Registers static network, socket and DNS handlers and starts three dispatcher timers;
        /// each call adds another set of handlers and timers, so it is meant to run once before
        /// Login.
        /// </summary>
        public void Initialize()
        {
            // Losing the network goes through FailConnection, which marks the connection offline
            // but keeps _reloginState, so the demanded state can be restored later.
            NetworkChange.NetworkAvailabilityChanged += (s, e) =>
                {
                    if (e.IsAvailable == false)
                        FailConnection();
                };

            SafePerformanceCounter.PerformanceCountersEnabled = false;
            XMPPSocket.OnHttpRequest += OnSendHttp;
            XMPPSocket.OnHttpResponse += OnReceivedHttp;

            XMPPDnsResolver.DnsFailed += (ex, e) =>
                {
                    try
                    {
                        Log.Warning((Exception)ex, "ConnectionHelper", "Error while resolving dns");
                        App.BusinessLog.DnsFailed.RegisterUsage();
                    }
                    catch (Exception qe)
                    {
                        ExceptionManager.Error(qe, "ConnectionHelper", "Error while logging dns resolve error for " + ex);
                    }
                };

            // Presence is re-asserted every 2 minutes, idleness is checked every 5 seconds and the
            // provider session is re-initialized every hour.
            SendPresenceEveryPeriod(TimeSpan.FromMinutes(2));
            GoAwayWhenIdle(TimeSpan.FromSeconds(5));
            MakeInitEveryPeriod(TimeSpan.FromHours(1)); 
            App.Router.Initialize();
        }

        /// <summary>
        /// Re-runs provider session initialization on a live connection. It passes manual=true, so
        /// OnInitialized takes its full path, including banners and phone-call monitoring.
        /// </summary>
        void MakeInitEveryPeriod(TimeSpan period)
        {
             var timer = new DispatcherTimer {Interval = period};
            timer.Tick += (_, __) =>
                {
                    // Nothing is sent while disconnected; reconnecting is handled elsewhere.
                    if (!IsConnected) return;
                    if (_sessionManager == null) return;

                    try
                    {
                        App.Provider.InitializeSession((s, success) => OnInitialized(s, success, true));
                    }
                    catch (TimeoutException ex)
                    {
                        Log.Information(ex, "ConnectionHelper", "[TIMEOUT] Cannot send presence");
                    }
                    catch (Exception ex)
                    {
                        ExceptionManager.Error(ex, "ConnectionHelper", "Cannot send presence");
                    }
                };
            timer.Start();
        }

        /// <summary>
        /// Refreshes presence on a live connection by replaying the demanded state. Because the
        /// tick returns early when disconnected, the Relogin branches of the Go* methods are not
        /// reached from here.
        /// </summary>
        void SendPresenceEveryPeriod(TimeSpan period)
        {
            var timer = new DispatcherTimer {Interval = period};
            timer.Tick += (_, __) =>
                {
                    if (!IsConnected) return;
                    if (_sessionManager == null) return;

                    try
                    {
                        // If the connection reports a non-offline state while the demanded state
                        // is Offline, the reported state is adopted so SetStateToDemanded below
                        // does not fall into its unsupported-value branch.
                        if (App.Connection.State != OnlineState.Offline && _reloginState == OnlineState.Offline)
                        {
                            Log.Critical("ConnectionHelper", "Connection.State != reloginState");
                            _reloginState = App.Connection.State;
                        }
                        
                        SetStateToDemanded();
                    }
                    catch (TimeoutException ex)
                    {
                        Log.Information(ex, "ConnectionHelper", "[TIMEOUT] Cannot send presence");
                    }
                    catch (Exception ex)
                    {
                        ExceptionManager.Error(ex, "ConnectionHelper", "Cannot send presence");
                    }
                };
            timer.Start();
        }

        /// <summary>
        /// With AutoAwayEnabled, an online operator with no input for AutoAwayInterval minutes
        /// goes away (offline with AutoOfflineEnabled); at the next input the operator comes back
        /// online, unless the state was changed by hand meanwhile.
        /// </summary>
        void GoAwayWhenIdle(TimeSpan period)
        {
            var timer = new DispatcherTimer {Interval = period};
            timer.Tick += (_, __) =>
                {
                    // Idle once the system idle time reaches AutoAwayInterval minutes; with an
                    // interval of 10, the tick after 10 minutes without input sees idle as true.
                    var idle = Utils.GetIdleTime() >= TimeSpan.FromMinutes(App.Settings.AutoAwayInterval);
                    // Away is a licensed feature; going offline is not.
                    if (_autoState == null && idle && App.Settings.AutoAwayEnabled && State == OnlineState.Online
                        && (App.Settings.AutoOfflineEnabled || App.Features.Away.IsEnabled))
                    {
                        Log.Information("ConnectionHelper", "Automatic away, offline: " + App.Settings.AutoOfflineEnabled);
                        // When both options are set, offline wins over away.
                        _autoState = App.Settings.AutoOfflineEnabled ? OnlineState.Offline : OnlineState.Away;
                        if (_autoState == OnlineState.Offline) GoOffline(); else GoAway();
                    }
                    else if (_autoState != null && !idle)
                    {
                        // For the offline case, GoOnline finds no session and calls Relogin, so
                        // returning from idle reconnects. _autoState is cleared either way, so a
                        // later idle period can trigger again.
                        if (State == _autoState) GoOnline();
                        _autoState = null;
                    }
                };
            timer.Start();
        }

        /// <summary>
        /// Applies proxy settings to the XMPP socket layer and to WebClients, and returns false if
        /// anything throws, including a failed DNS lookup of the proxy host.
        /// </summary>
        public bool ConfigureProxy()
        {
            try
            {
                if (App.Settings.UseBosh || App.Settings.UseHttpsProxy)
                {
                    IPAddress serverIp;
                    var server = App.Settings.ProxyServer;
                    // A proxy host that is not an IP literal is resolved, and one of its addresses
                    // is picked at random. If the lookup returns no addresses, serverIp stays null
                    // and the host name itself is used below.
                    if(!IPAddress.TryParse(App.Settings.ProxyServer, out serverIp))
                    {
                        var ips = Dns.GetHostAddresses(server);
                        if(ips.Length > 0)
                            serverIp = ips.GetRandom();
                    }
                    ProxySocket.UseHttpProxy = App.Settings.UseBosh;
                    ProxySocket.UseHttpsProxy = App.Settings.UseHttpsProxy;
                    ProxySocket.HttpProxyCredentials = App.Settings.ProxyCredentials;
                    ProxySocket.HttpProxyServer = serverIp != null ? serverIp.ToString() : App.Settings.ProxyServer;
                    ProxySocket.HttpProxyPort = App.Settings.ProxyPort;
                    // This proxy is the one CreateWebClient uses. Auto mode takes the system
                    // default proxy, which is a WebProxy, so the cast below holds in both
                    // branches.
                    Proxy = App.Settings.UseAutoProxy ? WebProxy.GetDefaultProxy() : new WebProxy(App.Settings.ProxyServer, App.Settings.ProxyPort);
                    if (Proxy != null && App.Settings.UseDefaultCredentials)
                        ((WebProxy) Proxy).UseDefaultCredentials = true;
                    if (Proxy != null) Proxy.Credentials = new NetworkCredential(App.Settings.ProxyUserName, App.Settings.ProxyUserPassword);
                }
                else
                {
                    // With neither proxy mode on, socket proxying is switched off and WebClients
                    // get a null Proxy, which for WebClient means a direct connection.
                    ProxySocket.UseHttpProxy = false;
                    ProxySocket.UseHttpsProxy = false;
                    Proxy = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                // The settings are logged base64-encoded; the format's {4} and {5} put the two
                // flags first, and the password slot is filled with "***" rather than the stored
                // value.
                var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("Bosh:{4}\nHttps:{5}\nServer:{0}\nPort:{1}\nLogin:{2}\nPassword:{3}",
                                                                                         App.Settings.ProxyServer, App.Settings.ProxyPort, App.Settings.ProxyUserName,
                                                                                         "***", App.Settings.UseBosh, App.Settings.UseHttpsProxy)));
                Log.Warning(ex, "ConnectionHeler", "Cannot validate proxy settings", base64);
                return false;
            }
        }

        /// <summary>
        /// Returns a new client on each call, carrying the current Proxy; the caller owns and
        /// disposes it.
        /// </summary>
        public WebClient CreateWebClient()
        {
            return new WebClient { Proxy = Proxy };
        }

        /// <summary>
        /// With sendPresence, an offline presence is sent before the stream is closed, the manager
        /// disposed and the field cleared.
        /// </summary>
        public void CloseSessionIfAny(bool sendPresence = true)
        {
            if (_sessionManager != null)
            {
                try
                {
                    Log.Warning("ConnectionHelper", "Closing all active sessions and streams");
                    if (sendPresence)
                        _sessionManager.GoOffline();
                    if (_sessionManager != null)
                    {
                        _sessionManager.CloseStream();
                        _sessionManager.Dispose();
                        _sessionManager = null;
                    }
                }
                catch (Exception)
                {
                    
                }
            }
        }

        /// <summary>
        /// Replaces any existing session, logs in synchronously, then wires events, applies the
        /// demanded state and starts provider initialization. Failures are mapped from the
        /// exception type to a LoginResult. The same result is passed to callback and returned,
        /// both on the calling thread.
        /// </summary>
        public LoginResult Login(string login, string password, string server, int port, string resource, Action<LoginResult> callback = null, bool manual = false)
        {
            var result = LoginResult.Success;
            try
            {
                CloseSessionIfAny();

                // StartTLS and compression are offered but not required, so servers without them
                // are still accepted.
                var connectionOptions = new ConnectionOptions
                {
                    XMPPDomain = XMPPDomain,
                    HostName = server,
                    EnableStartTLS = true,
                    EnableCompression = true,
                    Port = port,
                    RequireStartTLS = false,
                    UseHttpPipelining = false,
                    RequireCompression = false
                };
                if (App.Settings.UseBosh)
                    connectionOptions.BoshUri = new Uri("http://web.livechat.example/http-bind/", UriKind.Absolute);
                connectionOptions.Validate();

                var session = new Session();
                session.OnXMLSent += OnSend;
                session.OnXMLReceived += OnReceived;

                // Blocking login; authentication, stream, license and proxy failures surface as
                // the exceptions handled below.
                Session.Login(session, login, password, connectionOptions, "TalneDor", false);

                // The local JID is built from the login, the server host and the resource;
                // UserName and UserID read it back.
                _sessionManager = new SessionManager(session) {LocalUser = new JabberID(login, server, resource)};
               
                SubscribeOnCustomPackets(session);
                SubscribeOnSessionEvents();

                // Runs after SubscribeOnSessionEvents so the server's presence answer reaches
                // OnPresenseReceived and updates State.
                SetStateToDemanded();
                App.Provider.InitializeSession((s, success) => OnInitialized(s, success, manual));
                IsConnecting = false;
                App.Miscalenious.Async(App.BusinessLog.NotifyAboutLogin, null, 0, "NotifyAboutLogin");
            }
            catch (PacketException ex)
            {
                ExceptionManager.Error(ex, "ConnectionHelper", "PacketError while connecting: " + ex);
                result = LoginResult.ConnectionError;
                // _sessionManager was cleared by CloseSessionIfAny, so it is non-null here only
                // when the failure happened after the new manager was created.
                if (_sessionManager != null)
                    _sessionManager.Dispose();
            }
            catch (StreamException ex)
            {
                ExceptionManager.Error(ex, "ConnectionHelper", "StreamError while connecting: " + ex);
                result = LoginResult.ConnectionError;
                if (_sessionManager != null)
                    _sessionManager.Dispose();
            }
            catch (NotAuthorizedSASLException ex)
            {
                Log.Warning(ex, "ConnectionHelper", "NotAuthorizedSASLError while connecting: " + ex);
                result = LoginResult.InvalidLoginOrPassword;
                if (_sessionManager != null)
                    _sessionManager.Dispose();
            }
            catch (LicenseException ex)
            {
                Log.Warning(ex, "ConnectionHelper", "LicenseError while connecting: " + ex);
                result = LoginResult.LicenseError;
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                // A message such as "HTTPS ... 407 ..." from the proxy layer is reported as
                // ProxyAuthorizationError; any other unexpected exception counts as a connection
                // error.
                if (msg.StartsWith("HTTPS") && msg.Contains(" 407 ")) result = LoginResult.ProxyAuthorizationError;
                else result = LoginResult.ConnectionError;
                Log.Warning(ex, "ConnectionHelper", "Error while connecting: " + ex);
                if (_sessionManager != null)
                    _sessionManager.Dispose();
            }
            // The reconnect manager is launched after both successful and failed attempts.
            ReconnectManager.Launch();
            if (result == LoginResult.Success)
            {
                App.Operators.Refresh();
            }

            if (callback != null)
                callback(result);

            return result;
        }

        /// <summary>
        /// Shape of the URL document fetched in UpdateUrls; the lower-case member names match the
        /// serialized names main, my and help.
        /// </summary>
        [DataContract]
        class UrlsData
        {
            [DataMember]
            public string main { get; set; }

            [DataMember]
            public string my { get; set; }

            [DataMember]
            public string help { get; set; }
        }

        /// <summary>
        /// Runs after provider initialization and returns at once on failure. UI-bound work is
        /// marshalled to the UI thread, while URL and operator refreshes start on the calling
        /// thread. With manual false it stops before banners and phone monitoring.
        /// </summary>
        void OnInitialized(Network.Session session, bool ok, bool manual)
        {
            Log.Information("XMPPLayer", "ConnectionHelper", "OnInitialized: ok=" + ok + ", manual=" + manual);

            if (!ok)
                return;

            SaveSuccessfulLoginInformation();

            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                App.Connection.DisplayName = session.OperatorName;
                App.UI.RefreshTitle();
                App.Settings.IsLimited = session.EvaluationType == EvaluationType.Limited;
                // Limited evaluation accounts get the Limited template unless white mode is on;
                // otherwise the saved mode name is parsed, and Enum.Parse throws for a name that
                // is not a VisitorTemplates member.
                App.Router.VisitorListMode = App.Settings.IsLimited && !App.WhiteLabel.WhiteMode ? VisitorTemplates.Limited : (VisitorTemplates)Enum.Parse(typeof(VisitorTemplates), App.Settings.VisitorListMode);
                // A non-limited account is never left in the Limited template; it falls back to
                // Detailed.
                if (!App.Settings.IsLimited && App.Router.VisitorListMode == VisitorTemplates.Limited)
                    App.Router.VisitorListMode = VisitorTemplates.Detailed;
                App.Features.Update();
                App.Settings.Save();
                // The local visitor cache is loaded only on the first successful initialization,
                // before LoggedIn is set.
                if (!App.LoggedIn)
                    App.Visitors.LocalCache.Load();
                App.UI.OnLoggedIn();
                App.LoggedIn = true;
            });
            UpdateUrls(session);
            App.Operators.Refresh();
            if (!manual)
                return;
            App.Banners.LaunchProcessWhenLoggedIn();
            if (session.RcEnabled) PhoneCallsHelper.Instance.StartMonitoring();
        }

        /// <summary>
        /// Fetches site, cabinet and help URLs asynchronously. On a download error or unparsable
        /// data, existing values are kept, and each one that is still null gets the same default
        /// address. The client disposes itself in the completion handler.
        /// </summary>
        void UpdateUrls(Network.Session session)
        {
            var web = CreateWebClient();
            web.DownloadStringCompleted += (s, e) =>
            {
                var data = e.Error == null ? App.Serialization.Deserialize(e.Result, (UrlsData)null) : null;
                if(data != null)
                {
                    session.SiteUrl = data.main;
                    session.CabinetUrl = data.my;
                    session.HelpUrl = data.help;
                }
                session.SiteUrl = session.SiteUrl ?? "http://livechat.example";
                session.CabinetUrl = session.CabinetUrl ?? "http://livechat.example";
                session.HelpUrl = session.HelpUrl ?? "http://livechat.example";

                web.Dispose();
            };

            // The service entry is a format string; {0} receives the login and {1} the UI
            // language.
            web.DownloadStringAsync(
                new Uri(string.Format(App.Connection.Nx[NxService.OperatorInitialization], UserLogin, App.Language)));
        }

        /// <summary>
        /// Sends an IQ asynchronously and hands the reply to callback. The callback receives null
        /// when not connected, when BeginSend or EndSend throws, or when the reply is not an
        /// IQPacket.
        /// </summary>
        public void SendIQ(IQPacket iq, Action<IQPacket> callback)
        {
            if(App.Debug.DebugMode)
                Log.Information("ConnectionHelper", "=> SendIQ " + iq.GetXML());
            if (IsConnected)
            {
                try
                {
                    SessionManager.BeginSend(iq, state =>
                        {
                            try
                            {
                                var response = SessionManager.EndSend(state) as IQPacket;
                                callback(response);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "ConnectionHelper", "Cannot send iq");
                                callback(null);
                            }
                        });
                }
                catch (TimeoutException ex)
                {
                    Log.Information(ex, "ConnectionHelper", "[TIMEOUT] Sending IQ timed out");
                    callback(null);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "ConnectionHelper", "Cannot send iq");
                    callback(null);
                }
            }
            else
                callback(null);
        }

        /// <summary>
        /// Outgoing session XML is logged only in BOSH mode, while received XML and the HTTP-level
        /// traffic raised by XMPPSocket are logged in every mode.
        /// </summary>
        void OnSend(string obj, long socketId)
        {
            if (App.Settings.UseBosh)
                LogConnection(obj, "SEND");
        }

        void OnReceived(string obj, long socketId)
        {
            LogConnection(obj, "RECV");
        }

        void OnReceivedHttp(string value)
        {
            LogConnection(value, "RECV");

        }

        void OnSendHttp(string value)
        {
            LogConnection(value, "SEND");
        }

        /// <summary>
        /// Starts an asynchronous Login with the stored credentials and an empty resource.
        /// _relogging and IsConnecting are set first, so connection failures during the attempt are
        /// ignored and the UI shows Connecting. Both the failure lambda and the catch report
        /// ConnectionError through OnRelogged.
        /// </summary>
        public void Relogin()
        {
            try
            {
                Log.Warning("ConnectionHelper", "Relogin");
                _relogging = true;
                IsConnecting = true;
                App.Router.ResetVisitorListRevision();
                App.Miscalenious.Async(() => Login(UserLogin, UserPassword, Server, Port, "", OnRelogged), () =>
                {
                    Log.Error("ConnectionHelper", "Error while loging during reloging");
                    OnRelogged(LoginResult.ConnectionError);
                });

            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConnectionHelper", "Error while relogining");
                OnRelogged(LoginResult.ConnectionError);
            }
        }

        /// <summary>
        /// Clears _relogging whatever the outcome and raises ReloginFailed only for a non-success
        /// result.
        /// </summary>
        void OnRelogged(LoginResult result)
        {
            Log.Information("ConnectionHelper", "Relogin result: " + result);
            _relogging = false;
            if (result == LoginResult.Success)
                return;

            Log.Information("ConnectionHelper", "Invoking ReloginFailed()");
            if (ReloginFailed != null)
                ReloginFailed();
        }

        /// <summary>
        /// Each handler is removed before it is added, so calling this again on the same manager
        /// leaves one subscription per event rather than two.
        /// </summary>
        void SubscribeOnSessionEvents()
        {
            _sessionManager.IncomingMessage -= OnMessageReceived;
            _sessionManager.IncomingIQResult -= OnIQReceived;
            _sessionManager.IncomingPresence -= OnPresenseReceived;
            _sessionManager.ConnectionError -= OnConnectionError;
            _sessionManager.IncomingIQError -= IncomingIQError;
            _sessionManager.ConflictError -= OnConflictError;
            _sessionManager.Session.StreamCloseEvent -= OnStreamClosed;

            _sessionManager.IncomingMessage += OnMessageReceived;
            _sessionManager.IncomingIQResult += OnIQReceived;
            _sessionManager.IncomingPresence += OnPresenseReceived;
            _sessionManager.ConnectionError += OnConnectionError;
            _sessionManager.IncomingIQError += IncomingIQError;
            _sessionManager.ConflictError += OnConflictError;
            _sessionManager.Session.StreamCloseEvent += OnStreamClosed;
        }

        /// <summary>
        /// Every listed close reason except Success fails the connection; a reason not listed only
        /// gets logged.
        /// </summary>
        void OnStreamClosed(ConnectionCloseReason args)
        {
            switch (args)
            {
                case ConnectionCloseReason.BindFailure:
                    FailConnection();
                    break;
                case ConnectionCloseReason.DNSError:
                    FailConnection();
                    break;
                case ConnectionCloseReason.InvalidLogin:
                    FailConnection();
                    break;
                case ConnectionCloseReason.Success:
                    break;
                case ConnectionCloseReason.Unknown:
                    FailConnection();
                    break;
                case ConnectionCloseReason.SSLError:
                    FailConnection();
                    break;
            }

            Log.Warning("ConnectionHelper","Stream was closed: " + args);
        }

        /// <summary>
        /// Goes offline as a manual action, so _reloginState becomes Offline and no automatic
        /// reconnect follows. A message like "TalneDor: text" is shown as "text"; any other message
        /// gets the localized account-in-use text.
        /// </summary>
        void OnConflictError(Exception exception)
        {
            GoOffline();
            if(!string.IsNullOrEmpty(exception.Message) && exception.Message.StartsWith(ConflictTalneDorMark))
            {
                var error = exception.Message.Replace(ConflictTalneDorMark, "").Trim();
                ExceptionManager.ShowError(error);
                return;
            }

            ExceptionManager.ShowError(GetString.Get("msg_AccountInUse"));
        }

        void IncomingIQError(IQErrorResponse incomingiqerrorpacket)
        {
            Log.Warning("ConnectionHelper", "IQ Error received: " + incomingiqerrorpacket);
        }

        /// <summary>
        /// Treated like a dropped stream: FailConnection keeps the demanded state so reconnection
        /// stays possible.
        /// </summary>
        void OnConnectionError(Exception exception)
        {
            FailConnection();
            Log.Warning(exception, "ConnectionHelper", "Connection error");
        }

        /// <summary>
        /// Marks the connection offline without clearing _reloginState (GoOffline with manual
        /// false). It is skipped while a relogin is running or when State is already Offline.
        /// </summary>
        public void FailConnection()
        {
            Log.Warning("ConnectionHelper", string.Format("Failing connection. _reloggin={0} State={1}", _relogging, State));
            if(_relogging || State == OnlineState.Offline)
                return;
            GoOffline(false);
        }

        /// <summary>
        /// Registers every custom packet type found in the assembly that holds
        /// IQVisitorListRequest, plus a handler that forwards message errors to
        /// ErrorMessageReceived.
        /// </summary>
        void SubscribeOnCustomPackets(Session session)
        {
            AssemblyPacketScanner.BuildPriorityTrees(typeof(IQVisitorListRequest).Assembly, session);
            session.AddHandler(typeof(MessageErrorPacket), MessageErrorHandler);
        }

        void MessageErrorHandler(Packet p)
        {
            var packet = (MessageErrorPacket)p;
            if (ErrorMessageReceived != null)
                ErrorMessageReceived(this, new EventArgs<MessageErrorPacket>(packet));
        }

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        public void OnMessageReceived(AbstractMessagePacket packet)
        {
            var eh = MessageReceived;
            if (eh != null) eh(this, new EventArgs<AbstractMessagePacket>(packet));
        }

        public void OnIQReceived(IQPacket packet)
        {
            var eh = IQReceived;
            if (eh != null) eh(this, new EventArgs<IQPacket>(packet));
        }

        /// <summary>
        /// Only presences that carry availability update the state; other presence packets are
        /// ignored.
        /// </summary>
        void OnPresenseReceived(PresencePacket packet)
        {
            var p = packet as IAvailabilityPresence;
            if (p == null) return;
            Log.Information("ConnectionHelper", string.Format("[PRESENCE] Received: {0} {1}", p.Show, p.Status));
            UpdateState(p.Show);
        }

        /// <summary>
        /// Turns a show value into State; null means offline. With the TalneDor feature, show
        /// values map one to one, and any value not listed (such as xa) becomes Away. Without it,
        /// any presence means Online as long as the demanded state is not Offline. For example,
        /// State Offline plus show dnd with the feature gives State Dnd and raises Connected.
        /// </summary>
        void UpdateState(AvailableRequest.ShowValuesEnum? show = null)
        {
            // Transition flags are computed before State changes: Connected fires only on leaving
            // Offline, and Disconnected only on entering it.
            var shouldRaiseConnected = State == OnlineState.Offline && show != null;
            var shouldRaiseDiconnected = show == null && State != OnlineState.Offline;
            Log.Information("ConnectionHelper", string.Format("UpdateState({0}); shouldRaiseConnected={1} shouldRaiseDiconnected={2} State={3}",
                show, shouldRaiseConnected, shouldRaiseDiconnected, State));
            if (App.Features.TalneDor.IsEnabled)
            {
                if (show == null) State = OnlineState.Offline;
                else switch (show)
                {
                    case AvailableRequest.ShowValuesEnum.available:
                    case AvailableRequest.ShowValuesEnum.chat:
                        State = OnlineState.Online;
                        _reloginState = State;
                        break;
                    case AvailableRequest.ShowValuesEnum.away:
                        State = OnlineState.Away;
                        _reloginState = State;
                        break;
                    case AvailableRequest.ShowValuesEnum.dnd:
                        State = OnlineState.Dnd;
                        _reloginState = State;
                        break;
                    default:
                        State = OnlineState.Away;
                        _reloginState = State;
                        break;
                }
            }
            else
            {
                if (_reloginState != OnlineState.Offline && show != null)
                {
                    State = OnlineState.Online;
                    _reloginState = OnlineState.Online;
                }
                else
                {
                    State = OnlineState.Offline;
                }
            }

            // The demanded state is persisted for the next start, but only when it is not Offline.
            if(_reloginState != OnlineState.Offline)
            {
                try
                {
                    App.Settings.AwayState = (int)_reloginState;
                    App.Settings.Save();
                }
                catch (Exception ex)
                {
                    ExceptionManager.Error(ex, "ConnetionHelper", "Error while accessing settings");
                }
            }

            if (shouldRaiseConnected && Connected != null)
                Connected();
            if (shouldRaiseDiconnected && Disconnected != null)
                Disconnected();
        }

        /// <summary>
        /// Sets the startup demanded state. A first launch, a stored Offline, or a stored number
        /// outside OnlineState all give Online, so startup never demands Offline.
        /// </summary>
        public void RestoreStateFromPreviousSession()
        {
            if(App.Settings.FirstLaunchOnSoapBox)
            {
                _reloginState = OnlineState.Online;
                App.Settings.FirstLaunchOnSoapBox = false;
                App.Settings.Save();
                return;
            }
            if (Enum.IsDefined(typeof (OnlineState), App.Settings.AwayState))
            {
                _reloginState = (OnlineState) App.Settings.AwayState;
                Log.Information("ConnectionHelper", string.Format("Restored OnlineState={0} from text='{1}'", _reloginState, App.Settings.AwayState));
                if (_reloginState == OnlineState.Offline)
                    _reloginState = OnlineState.Online;
            }
            else
                _reloginState = OnlineState.Online;
        }

        /// <summary>
        /// Stores the reported State, which may be Offline; RestoreStateFromPreviousSession turns
        /// that back into Online.
        /// </summary>
        public void SaveCurrentSessionState()
        {
            App.Settings.AwayState = (int) State;
            App.Settings.Save();
        }

        /// <summary>
        /// Applies _reloginState by sending presence. Offline, Connecting and any other value fall
        /// to the default branch, which adopts the connection's current State and retries once; the
        /// recursive flag stops a second pass when that value is unsupported too.
        /// </summary>
        public void SetStateToDemanded(bool recursive = false)
        {
            Log.Information("ConnectionHelper", "SetStateToDemanded: " + _reloginState);
            switch (_reloginState)
            {
                case OnlineState.Online:
                    GoOnline();
                    break;
                case OnlineState.Away:
                    GoAway();
                    break;
                case OnlineState.Dnd:
                    GoExtendedAway();
                    break;
                default:
                    if (recursive)
                        return;
                    Log.Critical("ConnectionHelper", "Trying to set state to unsupported value. ReloginState==" + _reloginState);
                    _reloginState = App.Connection.State;
                    SetStateToDemanded(true);
                    break;
            }
        }

        /// <summary>
        /// A manual call clears the demanded state and the Connecting flag, and sends offline
        /// presence while closing. An automatic call (manual false) keeps both so the client can
        /// reconnect. The logout notice is sent even when there is no session.
        /// </summary>
        public void GoOffline(bool manual = true)
        {
            Log.Warning("ConnectionHelper", string.Format("GoOffiline(manual:{0})", manual));
            App.BusinessLog.NotifyAboutLogout();
            if (manual)
                _reloginState = OnlineState.Offline;
            if (manual)
                IsConnecting = false;
            if (_sessionManager == null)
                return;
            // UpdateState with no show sets State to Offline and raises Disconnected if the client
            // was connected.
            UpdateState();
            CloseSessionIfAny(manual);
        }

        /// <summary>
        /// The demanded state is recorded before the connection check, so when the connection is
        /// broken, the Login started by Relogin re-applies Away through SetStateToDemanded.
        /// </summary>
        public void GoAway()
        {
            _reloginState = OnlineState.Away;
            if (_sessionManager == null || _sessionManager.Session == null || !_sessionManager.Session.IsConnected)
            {
                Log.Information("ConnectionHelper", "GoAway failed since connection is broken");
                Relogin();
                return;
            }
            Log.Information("ConnectionHelper", "GoOnline: away");
            App.BusinessLog.AwayStatus.RegisterUsage();
            _sessionManager.SetState(AvailableRequest.ShowValuesEnum.away);
        }

        /// <summary>
        /// Dnd is sent as the dnd show value. Like GoAway, it records the demand first and relogs
        /// when the connection is down.
        /// </summary>
        public void GoExtendedAway()
        {
            _reloginState = OnlineState.Dnd;
            if (_sessionManager == null || _sessionManager.Session == null || !_sessionManager.Session.IsConnected)
            {
                Log.Information("ConnectionHelper", "GoExtendedAway failed since connection is broken");
                Relogin();
                return;
            }
            Log.Information("ConnectionHelper", "GoOnline: dnd");
            App.BusinessLog.DndStatus.RegisterUsage();
            _sessionManager.SetState(AvailableRequest.ShowValuesEnum.dnd);
        }

        /// <summary>
        /// Without the TalneDor feature, going online is recorded and sent as away. UpdateState
        /// then reports Online for any presence while the demanded state is not Offline.
        /// </summary>
        public void GoOnline()
        {
            _reloginState = App.Features.TalneDor.IsEnabled ? OnlineState.Online : OnlineState.Away;
            if (_sessionManager == null || _sessionManager.Session == null || !_sessionManager.Session.IsConnected)
            {
                Log.Information("ConnectionHelper", "GoOnline failed since connection is broken");
                Relogin();
                return;
            }
            Log.Information("ConnectionHelper", "GoOnline: chat");
            var show = App.Features.TalneDor.IsEnabled ? AvailableRequest.ShowValuesEnum.chat : AvailableRequest.ShowValuesEnum.away;
            _sessionManager.SetState(show);
        }

        /// <summary>
        /// Returns the server's reply, or null on timeout or error. There is no connection check,
        /// so with no session the call on the null SessionManager throws and is caught by the
        /// general handler, which also yields null.
        /// </summary>
        public Packet Send(Packet p, int? timeout = null)
        {
            StoreMessageAddressant(p);
            if (App.Debug.DebugMode)
                Log.Information("ConnectionHelper", "=> Send " + p.GetXML());
            try
            {
                return timeout == null ? SessionManager.Send(p) : SessionManager.Send(p, timeout.Value);
            }
            catch(TimeoutException ex)
            {
                // Visitor-list request timeouts and failures are counted separately in the
                // business log.
                if(p is IQVisitorListRequest || p is IQVisitorListDiffRequest)
                    App.BusinessLog.VisitorListTimeout.RegisterUsage();
                Log.Information(ex, "ConnectionHelper", "Send packet timed out " + p);
            }
            catch (Exception ex)
            {
                if(p is IQVisitorListRequest || p is IQVisitorListDiffRequest)
                    App.BusinessLog.VisitorListFailed.RegisterUsage();
                Log.Warning(ex, "ConnectionHelper", "Error while sending packet " + p);
            }
            return null;
        }

        /// <summary>
        /// Remembers the recipient of each outgoing message. The size check runs before enqueueing,
        /// so up to 101 IDs are held: with 101 stored, the next message evicts the oldest one
        /// first.
        /// </summary>
        void StoreMessageAddressant(Packet p)
        {
            var message = p as AbstractMessagePacket;
            if (message != null)
            {
                if (_lastSentQueue.Count > 100)
                {
                    var rem = _lastSentQueue.Dequeue();
                    _lastSentPackets.Remove(rem);
                }
                _lastSentPackets[message.ID] = message.To;
                _lastSentQueue.Enqueue(message.ID);
            }            
        }

        /// <summary>
        /// Succeeds only when the message ID is known and its recipient's server starts with
        /// "visitor."; the visitor ID is the lower-cased recipient JID.
        /// </summary>
        public bool TryGetAddressantById(string id, out string visitorId)
        {
            visitorId = null;
            JabberID address;
            if (_lastSentPackets.TryGetValue(id, out address) && address.Server.StartsWith("visitor."))
                visitorId = address.ToString().ToLower();
            return visitorId != null;
        }

        /// <summary>
        /// Sends without waiting for a reply; timeouts and errors are only logged.
        /// </summary>
        public void SendAndForget(Packet p)
        {
            StoreMessageAddressant(p);
            if (App.Debug.DebugMode)
                Log.Information("ConnectionHelper", "=> SendAndForget " + p.GetXML());
            try
            {
                SessionManager.SendAndForget(p);
            }
            catch (TimeoutException ex)
            {
                Log.Information(ex, "ConnectionHelper", "Send (and forget) packet timed out " + p);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ConnectionHelper", "Error while sending (and forget) packet " + p);
            }
        }

        /// <summary>
        /// Connecting overrides the reported State while IsConnecting is true.
        /// </summary>
        public OnlineState DynamicState
        {
            get
            {
                if (IsConnecting) return OnlineState.Connecting;
                return State;
            }
        }

        void UpdateDynamicState()
        {
            InvokePropertyChanged("DynamicState");
        }

        /// <summary>
        /// Changed only through UpdateState; a real change raises State and DynamicState.
        /// </summary>
        public OnlineState State
        {
            get { return _state; }
            private set
            {
                if (_state == value)
                    return;
                _state = value;

                InvokePropertyChanged("State");
                UpdateDynamicState();
            }
        }

        /// <summary>
        /// True while any non-offline state is demanded, i.e. until a manual GoOffline or a
        /// conflict error.
        /// </summary>
        public bool ShouldReconnect { get { return _reloginState != OnlineState.Offline; } }

        protected void InvokePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the login and proxy settings into the WeltaTra update config. UpdateCheckInterval
        /// is filled only when absent, with 1 on the test server and 30 otherwise.
        /// </summary>
        void SaveSuccessfulLoginInformation()
        {
            WeltaTra.UpdateConfig config = WeltaTra.UpdateConfig.Read();
            config.Login = LastUsedLogin;
            config.Channel = App.WhiteLabel.Channel;
            config.UseProxy = App.Settings.UseHttpsProxy;
            config.UseProxyDefault = App.Settings.UseDefaultCredentials;
            config.ProxyServer = App.Settings.ProxyServer;
            config.ProxyPort = App.Settings.ProxyPort;
            config.ProxyLogin = App.Settings.ProxyUserName;
            config.ProxyPassword = App.Settings.ProxyUserPassword;
            config.UpdateCheckInterval = config.UpdateCheckInterval ?? (IsTestServer ? 1 : 30);
            config.Write();
        }

        /// <summary>
        /// Logins containing "@" are sent by blocking POST to a service that returns the login for
        /// that email; other logins pass through unchanged. The callback runs synchronously and
        /// falls back to the original login on any failure.
        /// </summary>
        public void NormalizeLogin(string login, Action<string> callback)
        {
            try
            {
                var result = login;
                if(login.Contains("@"))
                {
                    var uri = Uri.EscapeUriString(login);
                    var response = CreateWebClient().UploadValues(App.Connection.Nx[NxService.EmailToLogin], "POST",
                                                              new NameValueCollection { { "email", uri} });
                    result = Encoding.UTF8.GetString(response);
                }
                callback(result);
            }
            catch(WebException ex)
            {
                var response = "";
                // The error response body is read only to include it in the error log.
                if (ex.Response != null)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        response = reader.ReadToEnd();
                }

                ExceptionManager.Error(ex, "ConnectionHelper", "/nx/service/username failed with " + response);
                callback(login);
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "ConnectionHelper", "Error while normalizing login " + login);
                callback(login);
            }
        }

        ObservableCollection<ConnectionLogItem> _connectionLogItems;

        public ObservableCollection<ConnectionLogItem> ConnectionLogItems
        {
            get
            {
                // Created lazily, so readers never see null.
                return _connectionLogItems ?? (_connectionLogItems = new ObservableCollection<ConnectionLogItem>());
            }
            set
            {
                _connectionLogItems = value;
                InvokePropertyChanged("ConnectionLogItems");
            }
        }

        public string GetConnectionLogText()
        {
            try
            {
                // ToList takes a snapshot before joining the items line by line; on failure the
                // error text is returned instead of being thrown.
                return ConnectionLogItems
                    .ToList()
                    .Aggregate(new StringBuilder(), (s, a) => s.AppendLine(a.ToString()))
                    .ToString();
            }
            catch (Exception e)
            {
                return "Error while retreiving connnection log: " + e;
            }
        }

        /// <summary>
        /// Does nothing unless debug logging is on, and that also skips the remote diagnostics log
        /// at the end. The UI list is changed on the UI thread, and the oldest item is dropped once
        /// the count exceeds MaxLogEntries; with a limit of 500, adding the 501st removes the
        /// first.
        /// </summary>
        void LogConnection(string stanza, string op)
        {
            if (!App.Debug.IsLoggingEnabled)
                return;
            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                if (_connectionLogItems == null)
                    _connectionLogItems = new ObservableCollection<ConnectionLogItem>(); 
                
                // The first 100 characters of the stanza serve as the log title, and the full text
                // is attached.
                Log.Verbose("Connection." + op, stanza.Substring(0, Math.Min(100, stanza.Length)), stanza);

                ConnectionLogItems.Add(new ConnectionLogItem { Text = stanza, Time = DateTime.Now, Type = op });
                if (ConnectionLogItems.Count > App.Settings.MaxLogEntries)
                    ConnectionLogItems.RemoveAt(0);
            });
            RemoteDiagnosticsHelper.XmppLog.Log(stanza, op);
        }

        /// <summary>
        /// Each getter returns a new RelayCommand that forwards to the matching connection action.
        /// </summary>
        public ICommand ShowXmppLogComand
        {
            get
            {
                return new RelayCommand(LogWindow.Show);
            }
        }

        public ICommand GoOnlineCommand
        {
            get
            {
                return new RelayCommand(() => App.Connection.GoOnline());
            }
        }
            
        public ICommand GoAwayCommand
        {
            get
            {
                return new RelayCommand(() => App.Connection.GoAway());
            }
        }
            
        public ICommand GoDndCommand
        {
            get
            {
                return new RelayCommand(() => App.Connection.GoExtendedAway());
            }
        }
            
        public ICommand GoOfflineCommand
        {
            get
            {
                return new RelayCommand(() => App.Connection.GoOffline());
            }
        }

        /// <summary>
        /// Uppercase hex MD5 of the UTF-8 bytes of a fixed prefix followed by UserPassword; 16 hash
        /// bytes give 32 characters.
        /// </summary>
        public string Md5Password
        {
            get
            {
                var md5 = MD5.Create();
                var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes("PASSWORD_SALT"+UserPassword));
                return string.Join("", bytes.Select(c => c.ToString("X2")));
            }
        }
    }
}
