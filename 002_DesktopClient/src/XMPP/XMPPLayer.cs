/*
 * Bridges the client's notification model and its XMPP connection. Incoming stanzas are sorted by
 * type, acknowledged when asked, and turned into notifications raised on Notified. Outgoing
 * notifications are turned into RhMessage stanzas and sent. Other methods send IQ queries for
 * session setup, visitor-list diffs, message history, operator lists and visitor metadata, and
 * parse the XML replies into model objects. InitializeSession should run first: it stores the
 * Session whose time shift, company membership and visitor list the other methods read. Most
 * network and parse failures are logged rather than rethrown, so callers get defaults or empty
 * results.
 */
using System.Windows;
using Coversant.SoapBox.Base;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Model.Companies;
using DesktopClient.Network;
using DesktopClient.XMPP.IQs;
using DesktopClient.XMPP.Messages;
using DesktopClient.Views.Controls;
using DesktopClient.XMPP.MessageToNotificationConverters;
using DesktopClient.XMPP.NotificationToMessageConverters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using Coversant.SoapBox.Core.IQ;
using Coversant.SoapBox.Core.Message;

namespace DesktopClient.XMPP {

    /// <summary>
    /// Implements INetworkLayer over App.Connection and raises PropertyChanged when CurrentSession
    /// is replaced.
    /// </summary>
    public class XMPPLayer : INetworkLayer, INotifyPropertyChanged {

        #region Events


        /// <summary>
        /// Raised once for each non-null notification converted from an incoming RhMessage, and by
        /// NotifySelf; handlers run on whichever thread raises it.
        /// </summary>
        public event EventHandler<EventArgs<BaseNotification>> Notified;

        #endregion

        #region Constructor

        /// <summary>
        /// Single shared instance. The constructor subscribes to App.Connection.MessageReceived, so
        /// App.Connection must already exist when this field is first initialized, and the
        /// subscription is never removed.
        /// </summary>
        public static readonly XMPPLayer Instance = new XMPPLayer();
        Session _currentSession;
        /// <summary>
        /// Shared by all calls: incoming RhMessages become notifications through the first
        /// converter, and Notify uses the reverse one.
        /// </summary>
        private readonly MessageToNotification _messageToNotification = new MessageToNotification();
        private readonly NotificationToMessage _notificationToMessage = new NotificationToMessage();

        /// <summary>
        /// Wires the single incoming-message handler. A packet that is not an RhMessage is tested
        /// against the other known packet types in turn and consumed by the first match; anything
        /// else is only logged.
        /// </summary>
        protected XMPPLayer() {
            App.Connection.MessageReceived += (s, e) => {
                App.Interceptor.Invoke("XMPPLayer.MessageReceived");
                var rh = e.Item as RhMessage;
                if (rh == null) {
                    var messageErrorPacket = e.Item as Coversant.SoapBox.Core.Message.MessageErrorPacket;
                    if (messageErrorPacket != null) {
                        Log.Warning("XMPPLayer", "Received error message: " + e.Item);
                        return;
                    }
                    var messageDeliveryNotification = e.Item as DeliveryNotificationMessage;
                    if (messageDeliveryNotification != null) {
                        // A receipt sent back by a peer is passed to App.MessageDelivery.Confirm,
                        // the counterpart of the Register call in Notify.
                        App.MessageDelivery.Confirm(messageDeliveryNotification);
                        return;
                    }
                    var userMessageNotification = e.Item as UserNotificationMessage;
                    if (userMessageNotification != null) {
                        App.Miscalenious.ShowRtfText(userMessageNotification.Data);
                        return;
                    }
                    Log.Warning("XMPPLayer", "Received unknown message: " + e.Item);
                    return;
                }
                // The receipt goes out before conversion, so the sender is acknowledged even if no
                // notification results or a subscriber throws.
                if (rh.RequireConfirmation)
                    SendDeliveryNotification(rh);

                // One message can yield several notifications, and null entries are skipped. The
                // handler is copied to a local before each raise, so an unsubscribe between the
                // check and the call cannot leave it null.
                foreach (var notification in _messageToNotification.Convert(rh)) {
                    if (notification == null) continue;
                    var handler = Notified;
                    if (handler != null)
                        handler(s, new EventArgs<BaseNotification>(notification));
                }
            };
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Answers a message that asked for confirmation with a DeliveryNotificationMessage
        /// carrying the original ID. Messages without an ID or body get no receipt. Send failures
        /// are logged at information level and swallowed, so processing of the incoming message
        /// continues.
        /// </summary>
        private void SendDeliveryNotification(MessagePacket message) {
            App.Interceptor.Invoke("XMPPLayer.SendDeliveryNotification");
            if (message == null)
                return;

            if (string.IsNullOrEmpty(message.ID))
                return;

            if (string.IsNullOrEmpty(message.Body))
                return;

            try {
                var deliveryMessage = new DeliveryNotificationMessage(message.From, message.To) {
                    TargetMessageId = message.ID
                };
                App.Connection.SendAndForget(deliveryMessage);
            }
            catch (Exception e) {
                Log.Information(e, "XMPPLayer", "Send delivery failed for message " + message.ID);
            }
        }
        #endregion
        #region Operations

        #region INetworkLayer Members

        /// <summary>
        /// Set only by InitializeSession. The setter raises PropertyChanged only when a different
        /// Session object is assigned, so assigning the same instance notifies nobody.
        /// </summary>
        public Session CurrentSession {
            get { return _currentSession; }
            private set {
                if (_currentSession == value) return;
                _currentSession = value;
                OnPropertyChanged("CurrentSession");
            }
        }

        /// <summary>
        /// Runs the init IQ handshake through App.Miscalenious.Async and ends by storing a Session
        /// and calling back, even when the request or parsing fails. The bool passed back is true
        /// only when the reply was fully parsed. The defaults below are what callers get when no
        /// reply arrives; if parsing fails partway, the fields set before the failure keep their
        /// parsed values.
        /// </summary>
        public void InitializeSession(Action<Session, bool> callback = null) {
            App.Interceptor.Invoke("XMPPLayer.InitializeSession");
            Log.Information("XMPPLayer", "Initializing session...");
            App.Miscalenious.Async(() => {
                Thread.Sleep(100);
                bool operationDone = false;

                Session session = new Session {
                    VisitorList = new List<WebVisitor>(),
                    ServerTimeShift = TimeSpan.FromHours(4),
                    OperatorName = App.Connection.UserName,
                    ContactEmail = "",
                    EvaluationType = EvaluationType.Undefined,
                    EvaluationState = EvaluationState.Active,
                    EvaluationDays = 0,
                    Licenses = new List<EvaluationLicense>(),
                    VisitorListRequestInterval = 3,
                    MyCompanies = new List<int>(),
                    MyDepartments = new List<int>()
                };
                
                try {
                    IQResultResponse answer = null;

                    #region Send Request
                    // Retries until a result packet arrives or the connection drops. A reply that
                    // is not an IQResultResponse leaves answer null, and a timeout is logged; both
                    // are followed by a 300 ms pause. WaitOne has no timeout, so each attempt
                    // waits until SendIQ invokes its callback.
                    while (App.Connection.IsConnected) {
                        try {
                            var wait = new AutoResetEvent(false);
                            var request = new IQInitRequest();
                            request.SetVersion(App.Version);
                            App.Connection.SendIQ(request, packet=> {
                                answer = packet as IQResultResponse;
                                wait.Set();
                            });
                            wait.WaitOne();
                            if (answer != null)
                                break;
                        }
                        catch (Coversant.SoapBox.Base.TimeoutException) {
                            Log.Warning("XMPPLayer", "Cannot initialize session: timeout");
                        }
                        Thread.Sleep(300);
                    }
                    #endregion

                    #region Parse Response

                    // The loop exits only with a result or after a disconnect. The else branch
                    // therefore covers a drop at any point, including one just after the answer
                    // arrived.
                    if (answer != null && App.Connection.IsConnected) {
                        try {
                            XmlElement query = answer.Payload["query"];
                            if (query == null) {
                                throw new Exception("Error: init IQ was returned empty");
                            }

                            // ServerTimeShift is local time minus server time: local 14:00 and
                            // server 10:00 give +4 h, which GetMessageHistory later adds to server
                            // timestamps. With DateTime.Now as the fallback for a missing time
                            // tag, the shift comes out close to zero.
                            var serverTime = query.GetDateTimeTag("time", DateTime.Now);
                            session.ServerTimeShift = DateTime.Now - serverTime;
                            session.OperatorName = query.GetTag("displayName");
                            session.ContactEmail = query.GetTag("clientEmail");
                            var channel = query.GetTag("channel");
                            // An empty channel is ignored, and so is any value while the
                            // white-label channel is locked.
                            if (!string.IsNullOrEmpty(channel) && !App.WhiteLabel.IsChannelLocked) {
                                App.WhiteLabel.Channel = channel;
                            }
                            session.EvaluationType = (EvaluationType)query.GetTagEnum<EvaluationType>("type");
                            // Only the exact string "0" disables each feature; any other value
                            // enables it.
                            session.RhEnabled = query.GetTag("rh_activated") != "0";
                            session.RcEnabled = query.GetTag("rc_activated") != "0";
                            // From here on, Gift licences are treated exactly like Payed ones.
                            if (session.EvaluationType == EvaluationType.Gift) {
                                session.EvaluationType = EvaluationType.Payed;
                            }

                            session.EvaluationState = EvaluationState.Active;

                            session.EvaluationDays = query.GetTagInt("days");
                            session.VisitorListRequestInterval = query.GetTagInt("visitorListInterval", 3);
                            session.FirstMessage = query.GetTag("firstMessage") ?? "";
                            session.DefaultWelcome = query.GetTag("defaultWelcome") ?? "";

                            // The tag list is separated by semicolons, and empty segments such as
                            // a trailing ';' are dropped.
                            var visitorTags = (query.GetTag("visitorTags") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            // The tag list is bound by the chat views, so it changes on the UI thread.
                            App.Miscalenious.DoOnUIThread(() => {
                                // Labels already in the cache are skipped, so repeated
                                // initializations do not duplicate tags. A new tag's colour is the
                                // current tag count cast to myColor: the first tag added to an
                                // empty list gets 0, the next 1, and so on.
                                foreach (var label in visitorTags) {
                                    if (!App.Visitors.VisitorTagsCache.ContainsKey(label)) {
                                        var tag = new VisitorTag { Label = label, MarkColor = (myColor)App.Visitors.VisitorTags.Count };
                                        App.Visitors.VisitorTags.Add(tag);
                                        App.Visitors.VisitorTagsCache[label] = tag;
                                    }
                                }
                            });

                            var licenses = query["licenses"];
                            if (licenses != null) {
                                // Each license element becomes one EvaluationLicense. They are
                                // appended to a list that starts empty for every initialization.
                                foreach (XmlElement liense in licenses.GetElementsByTagName("license")) {
                                    var license = new EvaluationLicense {
                                        Type = (EvaluationType)liense.GetTagEnum<EvaluationType>("type"),
                                        Product = (Product)liense.GetTagEnum<Product>("product"),
                                        Tariff = liense.GetTag("tariff"),
                                        Starts = liense.GetDateTimeTag("starts"),
                                        Expires = liense.GetDateTimeTag("expires"),
                                        OperatorLimit = liense.GetTagInt("operators")
                                    };
                                    session.Licenses.Add(license);
                                }
                            }

                            var permissions = query["permissions"];
                            if (permissions != null) {
                                foreach (XmlElement permission in permissions.GetElementsByTagName("permission")) {
                                    var pt = permission.GetAttribute("type");
                                    // Only SHOW_OTHER_OPERATORS_STATS is recognised, and it grants
                                    // the flag only for inner text "1"; other types are ignored.
                                    // Without a permissions element, the global flag keeps its
                                    // previous value.
                                    switch (pt) {
                                        case "SHOW_OTHER_OPERATORS_STATS":
                                            App.Permissions.CanOpenChatsOfOtherOperators = permission.InnerText == "1";
                                            break;
                                    }
                                }
                            }
                            var departments = query["departments"];

                            if (departments != null) {
                                // Flat department rows are grouped into companies by id and name
                                // together. For example, rows (dept 1, company 10 A), (dept 2,
                                // company 10 A) and (dept 3, company 20 B) give company 10 with
                                // departments 1 and 2, and company 20 with department 3. The same
                                // id under two names would yield two companies.
                                session.Companies = (from tag in departments.GetElementsByTagName("department").Cast<XmlElement>()
                                                     select new {
                                                         DepartmentId = tag.GetTagInt("department_id"),
                                                         DepartmentName = tag.GetTag("department_name"),
                                                         CompanyId = tag.GetTagInt("company_id"),
                                                         CompanyName = tag.GetTag("company_name")
                                                     } into c
                                                     group c by new { c.CompanyId, c.CompanyName } into g
                                                     select new Company {
                                                         Id = g.Key.CompanyId,
                                                         Name = g.Key.CompanyName,
                                                         Departments = new ObservableCollection<Department>(from d in g
                                                                                                             select
                                                                                                                 new Department {
                                                                                                                     Id = d.DepartmentId,
                                                                                                                     Name = d.DepartmentName,
                                                                                                                     CompanyId = d.CompanyId
                                                                                                                 })
                                                     }).ToList();
                            } else
                                session.Companies = new List<Company>();

                            //разбираем список активных департаментов оператора
                            var myDepartments = query.GetTag("mydepartments") ?? "";
                            // Ids are separated by spaces, so "1 3" gives [1, 3]. A non-numeric
                            // entry or a doubled space makes int.Parse throw, which ends parsing
                            // in the catch below with operationDone left false.
                            session.MyDepartments = string.IsNullOrEmpty(myDepartments) ? new List<int>() : myDepartments.Split(new[] { ' ' }).Select(int.Parse).ToList();

                            // A company counts as the operator's when any of its departments is in
                            // MyDepartments; with the example above, [1, 3] selects companies 10
                            // and 20. GetVisitorList filters visitors by this list.
                            session.MyCompanies = (from c in session.Companies
                                                   where c.Departments.Select(i => i.Id).Intersect(session.MyDepartments).Any()
                                                   select c.Id).ToList();

                            Log.Information("XMPPLayer", "iq:init", "Initialized with type=" + session.EvaluationType);
                            operationDone = true;
                        }
                        catch (Exception e) {
                            ExceptionManager.LogException(e, "XMPPLayer", "Cannot parse initialization data");
                        }
                    }
                    else if (!App.Connection.IsConnected) {
                        throw new NotConnectedException("Disconnected while initializing...");
                    }

                    #endregion

                }
                catch (NotConnectedException) {
                    Log.Warning("XMPPLayer", "Cannot initialize: disconnected");
                }
                catch (Exception e) {
                    ExceptionManager.LogException(e, "XMPPLayer", "Cannot initialize");
                }

                // Stored whether or not parsing succeeded, so after a completed attempt
                // GetVisitorList proceeds, using default values if init failed.
                CurrentSession = session;
                if (callback != null)
                    callback(session, operationDone);

            }, () => {
                // The second delegate handed to Async only reports a critical error; it does not
                // invoke callback.
                ExceptionManager.Error("XMPPLayer", "Critical exception during initialization of session");
            }, name: "IQ Init");

        }


        /// <summary>
        /// Requests the visitor-list diff from the given revision and reports it through
        /// onNewVisitorsList, which also receives callback. Without a session, callback runs at
        /// once on the calling thread and nothing is requested. The request and the parsing both
        /// happen under the session's SyncRoot, so concurrent calls are serialized.
        /// </summary>
        [DebuggerStepThrough]
        public void GetVisitorList(string revision, Action<List<string>, List<WebVisitor>, DateTime, string, Action, bool> onNewVisitorsList, Action callback) {
            App.Interceptor.Invoke("XMPPLayer.GetVisitorList");
            if (CurrentSession == null) {
                callback();
                return;
            }

            App.Miscalenious.Async(() => {
                var updateTime = DateTime.Now;
                List<string> idList;
                // isFull stays true only when no result reply arrives; in that case idList holds
                // the ids already known and the list is untouched. Once a reply arrives, isFull
                // turns false and the list is rebuilt from it.
                bool isFull = true;
                lock (CurrentSession.SyncRoot) {
                    idList = CurrentSession.VisitorList.Select(c => c.Id).ToList();

                    IQVisitorListDiffRequest request = new IQVisitorListDiffRequest();
                    
                    request.SetRevision(revision);
                    if (App.Settings.UseCompression)
                        request.Compress("default");
                    
                    App.BusinessLog.VisitorListSent.RegisterUsage();
                    
                    // This send blocks while the lock is held.
                    var answer = App.Connection.Send(request) as IQResultResponse;
                    if (answer != null) {
                        isFull = false;
                        // The list is cleared before parsing, so a parse failure below leaves only
                        // the visitors added up to that point, with isFull already false.
                        CurrentSession.VisitorList.Clear();

                        try {
                            var query = answer.Payload["query"];
                            if (query == null)
                                throw new ArgumentException("Visitor list contains no query element");

                            bool compressed = query.GetAttribute("compressed") == "true";

                            // A compressed reply carries base64-encoded gzip of UTF-8 XML whose
                            // root element is zip. That element replaces query, so the code below
                            // reads the same children either way.
                            if (compressed) {
                                int originalLength = query.InnerText.Length;
                                int resultLength;
                                using (var compressedStream = new MemoryStream(Convert.FromBase64String(query.InnerText))) {

                                    var resultStream = new MemoryStream();
                                    using (var gzip = new GZipStream(compressedStream, CompressionMode.Decompress)) {
                                        gzip.CopyTo(resultStream);
                                    }

                                    resultStream.Seek(0, SeekOrigin.Begin);
                                    var result = Encoding.UTF8.GetString(resultStream.ToArray());

                                    var doc = new XmlDocument();
                                    doc.LoadXml(result);
                                    resultLength = result.Length;
                                    query = doc["zip"];
                                }
                                // Both lengths are character counts: the base64 text in and the
                                // decoded XML out. For example, 1,000 base64 characters expanding
                                // to 4,000 characters of XML log 400.00%.
                                float ratio = resultLength * 100.0f / originalLength;
                                if (App.Debug.DebugMode) {
                                    Log.Information("XMPPLayer", string.Format("iq:visitorlistdiff decompressed {0} => {1} bytes - {2:f2}%", 
                                    originalLength, resultLength, ratio));
                                }
                            }

                            // The reply's revision and id list replace the caller's values, and
                            // the new revision goes back through onNewVisitorsList. A missing
                            // revision, ids or visitors element throws and is caught below.
                            revision = query["revision"].InnerText;
                            // The ids are separated by commas, and empty segments are dropped.
                            idList = query["ids"].InnerText.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();

                            
                            //companies Add
                            var visitors = query["visitors"].GetElementsByTagName("visitor");
                            foreach (XmlElement visitorNode in visitors) {
                                var visitor = new WebVisitor();
                                // A visitor whose jid cannot be parsed is skipped without any
                                // change to idList.
                                if (!InitializeVisitor(visitor, visitorNode))
                                    continue;
                                // ApplyVisitor swallows its own errors, so a visitor with a bad
                                // field is still filtered and kept with whatever was read before
                                // the failure.
                                ApplyVisitor(visitor, visitorNode, updateTime);



                                //companies Add:
                                if (CurrentSession.MyCompanies.Contains(visitor.CompanyId) ||
                                    ((visitor.CompanyId == -1) || (!App.Settings.CompaniesAndDepartments))) {
                                    // A visitor is kept when its company is one of the operator's,
                                    // when it has no company (-1), or when company filtering is
                                    // off in settings. Otherwise its id is also taken out of
                                    // idList, so the caller does not see it as present.
                                    CurrentSession.VisitorList.Add(visitor);
                                }
                                else {
                                    // List.Remove drops only the first occurrence, so a duplicated
                                    // id in the reply leaves one copy behind.
                                    if (idList.Contains(visitor.Id))
                                        idList.Remove(visitor.Id);
                                }
                            }
                        }
                        catch (Exception e) {
                            ExceptionManager.LogException(e, "XMPPLayer", "Cannot parse VisitorList result. Query ot visitor is absent");
                        }
                    }
                }

                // Called outside the lock with the session's own VisitorList object rather than a
                // copy; the next GetVisitorList clears and refills that same list.
                onNewVisitorsList(idList, CurrentSession.VisitorList, updateTime, revision, callback, isFull);
            }, callback, name: "IQ Visitor diff");
        }
        
        /// <summary>
        /// Sets Jid and the Id used as the visitor's key, which is the JID string lowercased.
        /// Returns false after logging when the jid tag does not parse, so the caller skips the
        /// node.
        /// </summary>
        bool InitializeVisitor(WebVisitor visitor, XmlElement element) {
            try {
                visitor.Jid = JabberID.Parse(element.GetTag("jid"));
                visitor.Id = visitor.Jid.ToString().ToLower();
                return true;
            }
            catch (Exception e) {
                ExceptionManager.LogException(e, "XMPPLayer", "Cannot initialize visitor. Skipping it");
            }
            return false;
        }

        /// <summary>
        /// Copies the visitor fields from the stanza and stamps LastUpdate with the time the
        /// request started rather than the time the reply arrived. An exception is logged and stops
        /// the copy, leaving later fields unset. Nothing reports the failure to the caller.
        /// </summary>
        private void ApplyVisitor(WebVisitor visitor, XmlElement stanza, DateTime updateTime) {

            try {
                visitor.LastUpdate = updateTime;
                visitor.ChatState = (VisitorState)stanza.GetTagEnum<VisitorState>("chatState");
                visitor.Name = stanza.GetTag("name");
                visitor.InviteState = (InviteState)stanza.GetTagEnum<InviteState>("inviteState");
                visitor.Ip = stanza.GetTag("ip");
                // Lowercased to match the lowercased logins built in GetOperatorsAsync. If GetTag
                // yields null here, ToLowerInvariant throws and the rest of the copy is abandoned.
                visitor.CurrentOperator = stanza.GetTag("currentOperator").ToLowerInvariant();
                visitor.Os = stanza.GetTag("os");
                visitor.BrowserName = stanza.GetTag("browserName");
                visitor.BrowserType = stanza.GetTag("browserType");
                visitor.BrowserVersion = stanza.GetTag("browserVersion");
                visitor.CurrentUrl = stanza.GetTag("currentUrl");
                visitor.OperatorDisplayName = stanza.GetTag("operatorDisplayName");
                visitor.CurrentPageTitle = stanza.GetTag("currentPageTitle");
                visitor.Referrer = stanza.GetTag("referrer");
                visitor.City_en = stanza.GetTag("city_en");
                visitor.City_ru = stanza.GetTag("city_ru");
                visitor.Country_en = stanza.GetTag("country_en");
                visitor.Country_ru = stanza.GetTag("country_ru");
                visitor.CountryCode = stanza.GetTag("country_code");
                visitor.RegionEn = stanza.GetTag("region_en");
                visitor.RegionRu = stanza.GetTag("region_ru");
                visitor.Organization = stanza.GetTag("org");
                visitor.viewedPages = stanza.GetTagInt("viewedPages");
                visitor.Visits = stanza.GetTagInt("visits");
                visitor.TimeOnSite = stanza.GetTagTimeSpan("timeOnSite");
                visitor.Trigger = stanza.GetTag("trigger");
                visitor.CustomName = stanza.GetTag("customName");
                // -1 is passed as the fallback for a visitor without a company, and GetVisitorList
                // always keeps such visitors.
                visitor.CompanyId = stanza.GetTagInt("companyId", -1);
                
                // Custom fields are rebuilt from the keys element: a key without a type becomes a
                // String column, and every column starts 100 wide.
                visitor.CustomFields = new List<CustomColumn>();
                // An absent chatState tag means the visitor is only browsing, whatever GetTagEnum
                // returned for it.
                if (string.IsNullOrEmpty(stanza.GetTag("chatState"))) {
                    visitor.ChatState = VisitorState.Browse;
                }

                var keysNode = stanza["keys"];
                if (keysNode != null) {
                    foreach (XmlElement keyNode in keysNode.GetElementsByTagName("key")) {
                        var column = new CustomColumn {
                            Name = keyNode.GetTag("name"),
                            Value = keyNode.GetTag("value"),
                            Width = 100
                        };
                        column.Type = string.IsNullOrEmpty(keyNode.GetTag("type"))
                                          ? CustomColumnType.String
                                          : (CustomColumnType)keyNode.GetTagEnum<CustomColumnType>("type");

                        visitor.CustomFields.Add(column);
                    }
                }

                if (string.IsNullOrEmpty(visitor.CurrentOperator) && visitor.ChatState == VisitorState.Chat) {
                    // сервер считает статус чата, в зависимости от того, открыт ли кем либо чат, 
                    // данный визитор находится в статусе "Chat"
                    visitor.ChatState = VisitorState.Browse;
                }
            }
            catch (Exception e) {
                ExceptionManager.LogException(e, "Cannto parse visitor from stanza", stanza.ToString());
            }
        }

        /// <summary>
        /// Synchronous request for the stored messages of one conversation, optionally capped by
        /// limit. Every failure path, including a missing reply or query element, returns an empty
        /// list. MinDate stays null unless a parsable mindate attribute is present.
        /// </summary>
        public List<BaseNotification> GetMessageHistory(string id, out DateTime? MinDate, int? limit = null) {
            App.Interceptor.Invoke("XMPPLayer.GetMessageHistory");
            MinDate = null;
            try {
                var request = new IQMessageHistoryRequest();
                request.SetJid(id);
                if (limit.HasValue)
                    request.SetLimit(limit.Value);
                var answer = App.Connection.Send(request);
                if (answer != null) {
                    try {
                        var query = answer.Payload["query"];
                        var messages = query.GetElementsByTagName("message");
                        var result = _messageToNotification.GetFromXml(messages);
                        var mindatestr = query.GetAttribute("mindate");
                        if (query.HasAttribute("mindate")) {
                            DateTime mindate;
                            // mindate is parsed with en-US rules and shifted from server to local
                            // time: with a +4 h shift, 09:00 becomes 13:00. CurrentSession must be
                            // set; a null session throws here and ends in an empty list.
                            if (DateTime.TryParse(mindatestr, new CultureInfo("en-US"), DateTimeStyles.None, out mindate)) {
                                MinDate = mindate + CurrentSession.ServerTimeShift;
                            }
                        }
                        // Fills in empty redirect texts in place before the list is returned.
                        UpdateHistoryMessages(result);
                        return result;
                    }
                    catch (Exception e) {
                        ExceptionManager.LogException(e, "XMPPLayer", "Cannot parse message history");
                        return new List<BaseNotification>();
                    }
                }
            }
            catch (Exception e) {
                ExceptionManager.LogException(e, "Cannot get message history", null);
            }

            return new List<BaseNotification>();
        }


        /// <summary>
        /// Walks the history in order, carrying the latest UnusedRedirection text to the next
        /// Redirect whose Message is empty and then clearing it. For example, [UnusedRedirection
        /// "x", Text, Redirect ""] gives that Redirect "x", and a second empty Redirect after it
        /// gets "". A newer UnusedRedirection overwrites text not yet used, and a Redirect that
        /// already has a message neither takes nor clears it.
        /// </summary>
        private void UpdateHistoryMessages(IEnumerable<BaseNotification> list) {
            var unusedRedirectText = "";
            foreach (BaseNotification notification in list) {
                if (notification is UnusedRedirection) {
                    unusedRedirectText = ((UnusedRedirection)notification).Message;
                }

                var redirect = notification as Redirect;
                if (redirect != null && string.IsNullOrEmpty(redirect.Message)) {
                    redirect.Message = unusedRedirectText;
                    unusedRedirectText = "";
                }
            }

        }

        /// <summary>
        /// Loads the operator list through Async and hands it to callback via the UI-thread helper.
        /// When the client is disconnected at the start, or when no result reply arrives, callback
        /// is never invoked.
        /// </summary>
        public void GetOperatorsAsync(Action<List<Operator>> callback) {
            if (!App.Connection.IsConnected) return;
            Log.Information("OperatorList", "Loading operator list");
            App.Miscalenious.Async(() => {
                var request = new IQOperatorListRequest();
                var answer = App.Connection.Send(request) as IQResultResponse;
                var result = new List<Operator>();
                if (answer != null) {
                    foreach (XmlElement operatorNode in answer.Payload.GetElementsByTagName("operator")) {
                        try {
                            var login = operatorNode.GetTag("login").ToLowerInvariant();
                            // A known operator is updated in place, so the object held by
                            // App.Operators changes directly. Only a login reported as
                            // Operator.DefaultOperator gets a new instance.
                            var @operator = App.Operators.GetByLogin(login);
                            if (@operator == Operator.DefaultOperator) {
                                @operator = new Operator { Login = login };
                            }
                            // The operator is added before its fields are read, so one whose node
                            // fails to parse still appears in the result, with the fields set
                            // before the error.
                            result.Add(@operator);
                            @operator.Description = operatorNode.GetTag("description");
                            @operator.Status = (OnlineState)operatorNode.GetTagEnum<OnlineState>("status");
                            @operator.Name = operatorNode.GetTag("displayName");
                            @operator.ImagePath = operatorNode.GetTag("avatar");
                            // Only the exact string "false" marks an operator as not on desktop.
                            @operator.OnDesktop = operatorNode.GetTag("onDesktop") != "false";
                            var department = operatorNode.GetTag("departments");
                            if (!string.IsNullOrEmpty(department)) {
                                // Department ids are separated by spaces. An empty tag leaves the
                                // existing DepartmentIds as they were, and a non-numeric entry
                                // throws into the catch below.
                                @operator.DepartmentIds = department.Split(' ').Select(int.Parse).ToList();
                            }
                        }
                        catch (Exception e) {
                            ExceptionManager.LogException(e, "XMPPLayer", "Cannot parse operator: " + operatorNode.OuterXml);
                        }
                    }
                    App.Miscalenious.DoOnUIThreadAsync(() => callback(result));
                    return;
                }
                // A missing reply is logged only while still connected, so a disconnect during the
                // request stays silent.
                if (App.Connection.IsConnected) {
                    Log.Information("OperatorList", "Error while receiving operator list");
                }
            }, null, name: "IQ Operator list");
        }

        #region Эксперементальное место
        /// <summary>
        /// Synchronous call. The visitor JID is built as id@XMPPDomain. Returns an empty string
        /// when disconnected or when no result reply arrives.
        /// </summary>
        public string GetVisitorMeta(string visitorId) {
            if (!App.Connection.IsConnected) return string.Empty;

            var request = new IQGetVisitorMeta {
                To = new JabberID(visitorId + "@" + App.Connection.XMPPDomain)
            };

            Packet answer = App.Connection.Send(request);
            if (answer is IQResultResponse) {
                // Returns the inner text of the whole payload, so any child markup is flattened to
                // text.
                return answer.Payload.InnerText;
            }
            return string.Empty;
        }
        /// <summary>
        /// Addressed the same way as GetVisitorMeta. Nothing is sent while disconnected. The reply
        /// to the blocking Send is discarded, so a failed store is not reported.
        /// </summary>
        public void SetVisitorMeta(string visitorId, string data) {
            if (!App.Connection.IsConnected) return;

            var request = new IQSetVisitorMeta {
                To = new JabberID(visitorId + "@" + App.Connection.XMPPDomain)
            };
            request.SetData(data);
            App.Connection.Send(request);
        }

        #endregion

        /// <summary>
        /// Raises Notified locally without sending anything, with this layer as the sender, whereas
        /// incoming messages pass on the connection's sender.
        /// </summary>
        protected void NotifySelf<T>(T notification) where T : BaseNotification {
            var handler = Notified;
            if (handler != null) {
                handler(this, new EventArgs<BaseNotification>(notification));
            }

        }

        /// <summary>
        /// Converts a notification into an RhMessage addressed to notification.To and sends it
        /// without waiting for a reply. With requireConfirmation, the message is first registered
        /// with App.MessageDelivery, along with deliveryCallback and SendAndForget, so the tracker
        /// holds it before it goes out. Failures are logged and not reported, and this method never
        /// calls deliveryCallback itself.
        /// </summary>
        public void Notify<T>(T notification, bool requireConfirmation = false, Action<bool, BaseNotification> deliveryCallback = null, bool store = false) where T : BaseNotification {
            App.Interceptor.Invoke("XMPPLayer.Notify");
            try {

                var message = new RhMessage(new JabberID(notification.To)) {
                    RequireConfirmation = requireConfirmation,
                    Store = store
                };
                // The converter's result replaces message, and that object is the one registered
                // and sent.
                message = _notificationToMessage.Convert(message, notification);

                if (requireConfirmation) 
                    App.MessageDelivery.Register(notification, message, deliveryCallback, App.Connection.SendAndForget);

                App.Connection.SendAndForget(message);
            }
            catch (Exception e) {
                ExceptionManager.LogException(e, "XMPPLayer", "Cannot send notification");
            }
        }
        #endregion
        #endregion


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler before the null check, so a concurrent unsubscribe cannot cause a
        /// call through null.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) {
            var handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
