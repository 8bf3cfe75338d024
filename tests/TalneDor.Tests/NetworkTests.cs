using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Core.IQ;
using Coversant.SoapBox.Core.Message;
using DesktopClient.Model;
using DesktopClient.Network;
using DesktopClient.XMPP;
using DesktopClient.XMPP.IQs;
using DesktopClient.XMPP.Messages;
using DesktopClient.XMPP.NotificationToMessageConverters;
using Xunit;

namespace TalneDor.Tests
{
    /// <summary>
    /// The client's network jobs through ConnectionHelper, XMPPLayer and the XMPP packet
    /// classes against XmppPeer on 127.0.0.1, up to the last class that loads under Mono:
    /// ConnectionHelper.Send, SendIQ and SendAndForget first read App.Debug, whose DebugHelper
    /// registers its hotkeys through the WPF UIHelper, so nothing goes out through them (init,
    /// visitor list, operator list and history replies never reach XMPPLayer's parsing); and
    /// MessageToNotification.Convert and NotificationToMessage.Convert name FileTransfer (static
    /// ImageSource fields), so Mono cannot compile them. Shares the collection of the other tests
    /// that set process environment variables (XDG_*: ConnectionHelper saves the settings).
    /// </summary>
    [Collection("AllUsersProfile")]
    public class NetworkTests : IDisposable
    {
        private const string Visitor = "v1@visitor.xmpp.livechat.example/web";
        /// <summary>
        /// Where ConnectionHelper saves the settings: one folder, as Mono's settings provider keeps
        /// the folder of its first save for the whole process.
        /// </summary>
        private static readonly string Home = Path.Combine(Path.GetTempPath(), "talnedor-nettests-" + Guid.NewGuid().ToString("N"));
        private static volatile Action _disconnected;
        private readonly XmppPeer _peer = new XmppPeer();
        private readonly string[] _previous = { Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), Environment.GetEnvironmentVariable("XDG_DATA_HOME") };

        static NetworkTests()
        {
            // Ahead of ReconnectManager's handler (armed by the first login), which under Mono
            // stops at the WPF dispatcher.
            App.Connection.Disconnected += () =>
            {
                var disconnected = _disconnected;
                if (disconnected != null)
                    disconnected();
            };
        }

        public NetworkTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            // Web requests the client makes on its own (statistics, site URLs) go to a closed
            // port on this machine.
            App.Connection.Proxy = new WebProxy("127.0.0.1", ClosedPort());
        }

        public void Dispose()
        {
            try
            {
                App.Connection.GoOffline();
            }
            catch (Exception)
            {
                // Under Mono ReconnectManager's Disconnected handler fails on the WPF dispatcher.
            }
            App.Connection.CloseSessionIfAny(false);
            _peer.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous[0]);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous[1]);
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }

        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Logs in as the login window does, the operator having been online last time. For a
        /// success Login ends with App.Operators.Refresh, whose OperatorHelper holds WPF types: under
        /// Mono that last step throws, after the session is made.
        /// </summary>
        private LoginResult LogIn(string password = "secret", int? port = null)
        {
            App.Settings.AwayState = (int)OnlineState.Online;
            App.Connection.RestoreStateFromPreviousSession();
            LoginResult result;
            try
            {
                result = App.Connection.Login("op1", password, "127.0.0.1", port ?? _peer.Port, "");
            }
            catch (TypeInitializationException ex) when (ex.TypeName == "DesktopClient.Model.OperatorHelper")
            {
                result = LoginResult.Success;
            }
            // Once the peer's answer to the first presence is in, nothing of the login is left in flight.
            if (result == LoginResult.Success && _peer.EchoPresence)
                WaitForState(OnlineState.Online);
            return result;
        }

        /// <summary>
        /// Runs action, if any, and waits until the connection is in state.
        /// </summary>
        private static void WaitForState(OnlineState state, Action action = null)
        {
            using (var reached = new ManualResetEventSlim())
            {
                PropertyChangedEventHandler handler = (s, e) =>
                {
                    if (App.Connection.State == state)
                        reached.Set();
                };
                App.Connection.PropertyChanged += handler;
                try
                {
                    if (action != null)
                        action();
                    if (App.Connection.State == state)
                        reached.Set();
                    Assert.True(reached.Wait(XmppPeer.SafetyTimeout), "the state stays " + App.Connection.State + ", not " + state);
                }
                finally
                {
                    App.Connection.PropertyChanged -= handler;
                }
            }
        }

        /// <summary>
        /// Runs action and waits until the connection reports that it is lost.
        /// </summary>
        private static void WaitForDisconnection(Action action)
        {
            using (var disconnected = new ManualResetEventSlim())
            {
                _disconnected = disconnected.Set;
                try
                {
                    action();
                    Assert.True(disconnected.Wait(XmppPeer.SafetyTimeout), "the connection does not report its loss");
                }
                finally
                {
                    _disconnected = null;
                }
            }
        }

        [Fact]
        public void LoginMakesTheSessionAndTellsRefusedLoginsFromConnectionErrors()
        {
            Assert.Equal(LoginResult.InvalidLoginOrPassword, LogIn("wrong"));
            Assert.False(App.Connection.IsConnected);
            Assert.Equal(LoginResult.ConnectionError, LogIn(port: ClosedPort()));

            Assert.Equal(LoginResult.Success, LogIn());
            Assert.True(App.Connection.IsConnected);
            Assert.Equal("op1", App.Connection.UserName);
        }

        [Fact]
        public void ConnectionProbeCountsAServerThatNeverAnswersAsUnavailable()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var config = new ConnectionConfig { Server = "127.0.0.1", Port = ((IPEndPoint)silent.LocalEndpoint).Port };
                bool? result = null;
                using (var done = new ManualResetEventSlim())
                {
                    config.CheckConnection(ok => { result = ok; done.Set(); });
                    Assert.True(done.Wait(XmppPeer.SafetyTimeout), "the probe still waits for an answer");
                }
                Assert.False(result);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void LoginGoesThroughTheHttpsProxyAndTellsItsRefusal()
        {
            try
            {
                // As the proxy window stores them.
                App.Settings.UseHttpsProxy = true;
                App.Settings.ProxyServer = "127.0.0.1";
                App.Settings.ProxyPort = _peer.Port;
                App.Settings.ProxyCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes("proxyuser:proxypass"));
                Assert.True(App.Connection.ConfigureProxy());

                _peer.ProxyAnswer = "407 Proxy Authentication Required";
                Assert.Equal(LoginResult.ProxyAuthorizationError, LogIn());
                _peer.ProxyAnswer = "200 Connection established";
                Assert.Equal(LoginResult.Success, LogIn());
                Assert.StartsWith("CONNECT 127.0.0.1:" + _peer.Port + " ", _peer.ProxyRequest);
                Assert.Contains("Proxy-Authorization: Basic cHJveHl1c2VyOnByb3h5cGFzcw==", _peer.ProxyRequest);
            }
            finally
            {
                App.Settings.UseHttpsProxy = false;
                App.Connection.ConfigureProxy();
                App.Connection.Proxy = new WebProxy("127.0.0.1", ClosedPort());
            }
        }

        [Fact]
        public void PresenceGoesOutAndTheStateFollowsOnlyTheReflectedPresence()
        {
            _peer.EchoPresence = false;
            Assert.Equal(LoginResult.Success, LogIn());
            var presence = _peer.WaitFor(s => s.LocalName == "presence", "presence");
            Assert.Equal("chat", presence["show"].InnerText);
            Assert.Equal(OnlineState.Offline, App.Connection.State);

            WaitForState(OnlineState.Online, () => _peer.Push("<presence from='" + _peer.Jid + "'><show>chat</show></presence>"));
            _peer.EchoPresence = true;
            WaitForState(OnlineState.Away, () => App.Connection.GoAway());
            _peer.WaitFor(s => s.LocalName == "presence" && s["show"] != null && s["show"].InnerText == "away", "away presence");
            // The state is stored just after it changes, on the session's thread.
            Assert.True(SpinWait.SpinUntil(() => App.Settings.AwayState == (int)OnlineState.Away, XmppPeer.SafetyTimeout));
        }

        [Fact]
        public void ConflictEndsTheSessionForGoodButADroppedConnectionIsToBeRestored()
        {
            // The user-facing text of a "TalneDor:" conflict goes to ExceptionDialog (WPF).
            Assert.Equal(LoginResult.Success, LogIn());
            WaitForDisconnection(() => _peer.Push("<stream:error><conflict xmlns='urn:ietf:params:xml:ns:xmpp-streams'/>"
                + "<text xmlns='urn:ietf:params:xml:ns:xmpp-streams'>TalneDor: This account is in use on another computer</text></stream:error></stream:stream>"));
            Assert.Equal(OnlineState.Offline, App.Connection.State);
            Assert.False(App.Connection.ShouldReconnect);

            Assert.Equal(LoginResult.Success, LogIn());
            WaitForDisconnection(() => _peer.Drop());
            Assert.Equal(OnlineState.Offline, App.Connection.State);
            Assert.True(App.Connection.ShouldReconnect);
        }

        [Fact]
        public void IncomingChatStanzasArriveAsTheClientsMessagePackets()
        {
            Assert.Equal(LoginResult.Success, LogIn());
            // Handlers of the session run before ConnectionHelper.MessageReceived, whose XMPPLayer
            // handler stops at MessageToNotification under Mono.
            var received = new BlockingCollection<Packet>();
            App.Connection.SessionManager.Session.AddHandler(typeof(AbstractMessagePacket), received.Add);
            Func<string, string, RhMessage> receive = (attributes, children) =>
            {
                _peer.Push("<message type='chat' from='" + Visitor + "' to='" + _peer.Jid + "' " + attributes + ">" + children + "</message>");
                Packet packet;
                Assert.True(received.TryTake(out packet, XmppPeer.SafetyTimeout));
                return Assert.IsAssignableFrom<RhMessage>(packet);
            };
            var mid = Guid.NewGuid();
            const string link = "<body>http://data.talnedor.example/files/a/report.pdf</body>";

            var text = receive("id='m1' time='03/14/2020 10:15:00' displayName='Ann'",
                               "<body mid='" + mid + "'>Hello</body><request xmlns='urn:xmpp:receipts' id='m1'/>");
            Assert.Equal(typeof(RhMessage), text.GetType());
            Assert.Equal(new object[] { mid, "Hello", true, true, RhMessageType.Normal, new DateTime(2020, 3, 14, 10, 15, 0), "Ann", "m1" },
                         new object[] { text.Mid, text.DisplayText, text.RequireConfirmation, text.IsIncoming, text.NotificationType, text.TimeStamp, text.DisplayName, text.ID });
            var correction = receive("", "<body>Hello again</body><replace xmlns='urn:xmpp:message-correct:0' id='" + mid + "'/>");
            Assert.Equal(mid.ToString(), correction.ReplaceMessage);
            Assert.False(correction.RequireConfirmation);
            Assert.Equal(RhMessageType.Typing, receive("content='typing'", "<body>Hel</body>").NotificationType);
            Assert.IsType<RhFileMessage>(receive("", link));
            Assert.Equal(typeof(RhMessage), receive("content='typing'", link).GetType());
            // A content that names no type, like the rename this client sends, is a custom message.
            var rename = receive("content='rename' displayName='Ann'", "<body>Bob</body>");
            Assert.Equal(new object[] { RhMessageType.Custom, "Ann" }, new object[] { rename.NotificationType, rename.DisplayName });

            var command = receive("content='desktop-command'", "<body>{\"type\":\"invitationAccepted\",\"value\":\"{\\\"id\\\":\\\"7\\\"}\"}</body>");
            Assert.Equal(RhMessageType.DesktopCommand, command.NotificationType);
            var notification = new DesktopCommandNotification();
            notification.Parse(command.Body);
            Assert.Equal(DesktopCommandNotification.Types.InvitationAccepted, notification.Type);
            Assert.Equal("{\"id\":\"7\"}", notification.Value);
        }

        /// <summary>
        /// NotificationToMessage.Convert as far as Mono compiles it: its ids, then the Create step
        /// for the notification's type.
        /// </summary>
        private static RhMessage ToMessage(BaseNotification notification, bool requireConfirmation)
        {
            var message = new RhMessage(new JabberID(notification.To)) { RequireConfirmation = requireConfirmation, ID = notification.Id.ToString(), Mid = notification.Id };
            foreach (var create in typeof(NotificationToMessage).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                try
                {
                    if (create.Name == "Create" && create.GetParameters()[1].ParameterType == notification.GetType())
                        return (RhMessage)create.Invoke(new NotificationToMessage(), new object[] { message, notification });
                }
                catch (TypeLoadException)
                {
                    // Create(RhMessage, FileTransfer)
                }
            }
            throw new MissingMethodException("NotificationToMessage.Create(RhMessage, " + notification.GetType().Name + ")");
        }

        [Fact]
        public void SentMessagesGoOutAsTheServerExpectsAndAReceiptConfirmsDelivery()
        {
            Assert.Equal(LoginResult.Success, LogIn());
            var earlier = Guid.NewGuid().ToString();
            var text = new TextMessage { To = Visitor, Message = "Hi there", CorrectionOf = earlier };
            var redirect = new Redirect { To = "op2@xmpp.livechat.example", Status = RedirectStatus.Request, ToOperator = "op2", Message = "a question on billing" };

            // ConnectionHelper.SendAndForget reads App.Debug first, so these go out through its session.
            var message = ToMessage(text, true);
            App.Connection.SessionManager.SendAndForget(message);
            App.Connection.SessionManager.SendAndForget(ToMessage(redirect, false));
            App.Connection.SessionManager.SendAndForget(new DeliveryNotificationMessage(new JabberID(Visitor), new JabberID(_peer.Jid)) { TargetMessageId = "m1" });

            var sent = _peer.WaitFor(s => s.GetAttribute("id") == text.Id.ToString(), "text message");
            Assert.Equal(new[] { Visitor, "normal", "Hi there", text.Id.ToString() },
                         new[] { sent.GetAttribute("to"), sent.GetAttribute("content"), sent["body"].InnerText, sent["body"].GetAttribute("mid") });
            Assert.Equal(text.Id.ToString(), sent["request", "urn:xmpp:receipts"].GetAttribute("id"));
            Assert.Equal(earlier, sent["replace", "urn:xmpp:message-correct:0"].GetAttribute("id"));
            var sentRedirect = _peer.WaitFor(s => s.GetAttribute("id") == redirect.Id.ToString(), "redirect request");
            Assert.Equal(":r op2 a question on billing", sentRedirect["body"].InnerText);
            var receipt = _peer.WaitFor(s => s["received", "urn:xmpp:receipts"] != null, "receipt");
            Assert.Equal(Visitor, receipt.GetAttribute("to"));
            Assert.Equal("m1", receipt["received", "urn:xmpp:receipts"].GetAttribute("id"));

            // XMPPLayer.Notify registers the message before sending it; the receipt confirms it.
            var confirmed = new BlockingCollection<Tuple<bool, BaseNotification>>();
            App.MessageDelivery.Register(text, message, (ok, n) => confirmed.Add(Tuple.Create(ok, n)), null);
            _peer.Push("<message from='" + Visitor + "' to='" + _peer.Jid + "'><received xmlns='urn:xmpp:receipts' id='" + text.Id + "'/></message>");
            Tuple<bool, BaseNotification> confirmation;
            Assert.True(confirmed.TryTake(out confirmation, XmppPeer.SafetyTimeout));
            Assert.True(confirmation.Item1);
            Assert.Same(text, confirmation.Item2);
        }

        [Fact]
        public void IqRequestsReachTheServerInTheirNamespacesAndTheirRepliesComeBack()
        {
            _peer.Replies["consultant:init"] = iq => "<query xmlns='consultant:init'><type>Gift</type></query>";
            _peer.Replies["consultant:visitorlistdiff"] = iq => "";
            _peer.Replies["consultant:history"] = iq => "";
            Assert.Equal(LoginResult.Success, LogIn());
            Func<IQPacket, XmlElement> send = request =>
            {
                var answer = Assert.IsType<IQResultResponse>(App.Connection.SessionManager.Send(request));
                return answer.Payload["query"];
            };

            var init = new IQInitRequest();
            init.SetVersion(new Version(4, 1, 2, 0));
            Assert.Equal("Gift", send(init)["type"].InnerText);
            Assert.Equal("4.1.2.0", _peer.WaitFor(s => s["query", "consultant:init"] != null, "init")["query", "consultant:init"]["version", "consultant:init"].InnerText);

            var diff = new IQVisitorListDiffRequest();
            diff.SetRevision("7");
            diff.Compress("default");
            send(diff);
            var diffQuery = _peer.WaitFor(s => s["query", "consultant:visitorlistdiff"] != null, "visitor list diff")["query", "consultant:visitorlistdiff"];
            Assert.Equal(new[] { "7", "default" }, new[] { diffQuery["revision", "consultant:visitorlistdiff"].InnerText, diffQuery.GetAttribute("compress") });

            var history = new IQMessageHistoryRequest();
            history.SetJid("v1");
            history.SetLimit(30);
            send(history);
            var historyQuery = _peer.WaitFor(s => s["query", "consultant:history"] != null, "history")["query", "consultant:history"];
            Assert.Equal(new[] { "v1", "30" }, new[] { historyQuery.GetAttribute("jid"), historyQuery.GetAttribute("limit") });
        }
    }
}
