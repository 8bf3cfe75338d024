/*
 * Runs a background loop that asks a configuration URL for a backend host, then polls that host
 * every few seconds for the operator's current phone calls in JSON. Each call with a newer time
 * than last seen is announced on the UI thread: the visitor is updated, a chat is opened and a
 * call icon is shown. A visitor id missing from a reply is dropped from the known calls, and its
 * chat is closed if it is still in the call state. StartMonitoring and StopMonitoring control the
 * loop through a shared cancellation token source, and the single Instance holds all state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Threading;
using DesktopClient.Model;
using DesktopClient.XMPP;
using Gibraltar;

namespace DesktopClient.Logic
{
    public class PhoneCallsHelper
    {
        /// <summary>
        /// Source for the running loop's token; null before StartMonitoring and after
        /// StopMonitoring.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Adds random jitter to the back-off pauses.
        /// </summary>
        private readonly Random _rand = new Random();

        /// <summary>
        /// When a call was received last time?
        /// </summary>
        private readonly Dictionary<string, DateTime> _calls = new Dictionary<string, DateTime>();

        /// <summary>
        /// Private, so Instance is the only object.
        /// </summary>
        private PhoneCallsHelper()
        {
            
        }

        public static readonly PhoneCallsHelper Instance = new PhoneCallsHelper();

        public void StartMonitoring()
        {
            if (_tokenSource != null)
            {
                // The earlier loop exits at its next check of the token, after finishing any sleep
                // in progress.
                _tokenSource.Cancel();
            }

            _tokenSource = new CancellationTokenSource();

            var token = _tokenSource.Token;
            // The token is the state Monitor reads and also the task's cancellation token, so a
            // token cancelled before start keeps the task from running.
            Task.Factory.StartNew(Monitor, token, token);
        }

        private void Monitor(object obj)
        {
            try
            {
                var token = (CancellationToken)obj;

                // The configured format string is filled with the language and user name to build
                // the query URL.
                var queryBackend = string.Format(App.Connection.Nx[NxService.RedConnectConfig], App.Language, App.Connection.UserName);
                
                string redConnectBackend;
                using (var client = App.Connection.CreateWebClient())
                {
                    var jsonInfo = client.DownloadString(queryBackend);
                    var resp = Json.JsonDecode(jsonInfo) as Hashtable;
                    // A reply that is not a JSON object ends monitoring with a warning and no
                    // retry.
                    if (resp == null)
                    {
                        Log.Warning("PhoneCallsHelepr", "Cannot configure redConnect: no json found");
                        return;
                    }

                    redConnectBackend = resp["backend"] as string;
                }

                var url = string.Format("http://{0}/calls/list/{1}", redConnectBackend, App.Connection.UserLogin);

                
                // One web client serves every poll of this loop.
                using (var client = App.Connection.CreateWebClient())
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Waiting for connection
                        if (!App.Connection.IsConnected)
                        {
                            // While disconnected, only the connection state is checked every 3
                            // seconds and no request is sent.
                            Thread.Sleep(3000);
                            continue;    
                        }

                        try
                        {
                            var statusInfo = client.DownloadString(url);
                            // The reply is JSON. An unparsable body yields the default object,
                            // whose null status matches no case and leads straight to the normal
                            // pause.
                            var statusData = App.Serialization.Deserialize<PhoneCallStatusData>(statusInfo, new PhoneCallStatusData(), json: true);

                            switch (statusData.Status)
                            {
                                case "OK":
                                {
                                    // A null list also skips the expiry step, so known calls are
                                    // kept.
                                    if (statusData.Calls == null) break;

                                    ProcessCalls(statusData.Calls);
                                    break;
                                }
                                case "NOT_AVAILABLE":
                                {
                                    // Next(60) yields 0 to 59, so the wait is 70 to 129 seconds,
                                    // before the usual 3-second pause.
                                    Thread.Sleep(TimeSpan.FromSeconds(70 + _rand.Next(60)));
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "PhoneCallsHelper", "Error while retrieving call information");
                            // This also catches a bad time string, because Time parses it during
                            // processing; the wait is 30 to 59 seconds, then 3 more.
                            Thread.Sleep(TimeSpan.FromSeconds(30 + _rand.Next(30)));
                        }

                        Thread.Sleep(3000);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in the configuration step ends the loop until StartMonitoring is
                // called again.
                Log.Error(ex, "PhoneCallsHelper", "Error while monitoring redConnect");
            }
        }

        private void ProcessCalls(IEnumerable<PhoneCallStatusData.CallInfo> calls)
        {
            // Ids in this reply; the expiry pass keeps only these.
            var activeIds = new HashSet<string>();
            foreach (var call in calls)
            {
                var vid = call.Vid;
                activeIds.Add(vid);

                // A stored 10:00 with a reply of 10:00 is skipped, while 10:05 is announced again.
                if (_calls.ContainsKey(vid) && _calls[vid] >= call.Time)
                {
                    // the message was already received
                    continue;
                }

                // new call received
                Visitor visitor;
                // Turns the id into the visitor address and reuses an existing visitor or creates
                // one.
                App.Visitors.GetByIdOrCreate(vid + "@visitor." + App.Connection.XMPPDomain, out visitor);
                var newCall = call;

                // The UI work is queued, and _calls is updated below without waiting, so the next
                // poll does not announce the call again.
                App.Miscalenious.DoOnUIThreadAsync(() =>
                {
                    visitor.Phone = newCall.VisitorPhone;
                    visitor.CallTime = newCall.Time;

                    if (App.Provider.CurrentSession != null)
                    {
                        // Without a session, the raw server time is kept.
                        visitor.CallTime += App.Provider.CurrentSession.ServerTimeShift;
                    }

                    visitor.PushInformation(string.Format(GetString.Get("txt_CallReceived"), newCall.VisitorPhone), true);

                    // If no chat comes back, only the call icon is shown.
                    var chat = visitor.OpenChat();
                    if (chat != null)
                    {
                        chat.ChatState.OnCallReceived();
                    }

                    App.UI.ShowCallIcon(visitor);

                });

                _calls[vid] = call.Time;
            }

            // Expired calls will be deleted
            foreach (var key in _calls.Keys.ToList())
            {
                if (!activeIds.Contains(key))
                {
                    _calls.Remove(key);

                    // This looks the visitor up without creating one, so unknown visitors are
                    // skipped.
                    var v = App.Visitors.GetById(key + "@visitor." + App.Connection.XMPPDomain);
                    if (v != null)
                    {
                        App.Miscalenious.DoOnUIThreadAsync(() =>
                        {
                            var chat = v.Chat;
                            if (chat == null) return;

                            // Only a chat still in the call state is closed; one that has moved on
                            // stays open.
                            if (chat.ChatState.CurrentChatState == ChatStates.Call)
                            {
                                App.Router.CloseChat(v);
                            }
                        });
                    }
                }
            }
        }

        public void StopMonitoring()
        {
            // Does nothing when the loop was never started or is already stopped.
            if (_tokenSource == null) return;

            _tokenSource.Cancel();
            _tokenSource.Dispose();
            _tokenSource = null;
        }
    }

    /// <summary>
    /// Maps the poll reply; the JSON keys are lowercase names given in DataMember.
    /// </summary>
    [DataContract]
    public class PhoneCallStatusData
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "calls")]
        public List<CallInfo> Calls { get; set; }

        [DataContract]
        public class CallInfo
        {
            [DataMember(Name = "visitorPhone")]
            public string VisitorPhone { get; set; }

            [DataMember(Name = "vid")]
            public string Vid { get; set; }

            [DataMember(Name = "time")]
            public string TimeString { get; set; }

            [IgnoreDataMember]
            public DateTime Time
            {
                // Parsed with the invariant culture on every access; a null or malformed string
                // throws, which Monitor's inner catch handles.
                get { return DateTime.Parse(TimeString, CultureInfo.InvariantCulture); }    
            }
        }
    }
}
