/*
 * Represents one website visitor in the operator client as a bindable object: each property setter
 * skips unchanged values and raises change notifications for itself and for the derived properties
 * that depend on it. Outgoing traffic passes through PrepareMessage and SendMessage to
 * App.Provider. Most outgoing and incoming items are also mirrored to co-operators through
 * App.Supervising and added to a MessageManager that owns the chat history. Two small state
 * machines sit on top of ChatState and CurrentOperator: invitations (InviteState with a cooldown)
 * and operator redirection (Request, Notify, Ok, Fail). After a local change, the methods here
 * record a timed block for that property name, and IsBlocked reports whether the block is still in
 * force.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Core.IQ;
using DesktopClient.Classes;
using DesktopClient.Logic;
using DesktopClient.Network;
using DesktopClient.Network.Notifications;
using DesktopClient.View;
using DesktopClient.ViewModel.Converters;
using DesktopClient.Views.Controls;
using DesktopClient.Views.Controls.ChatParts;
using DesktopClient.XMPP.IQs;
using VisitorsTab = DesktopClient.Views.Controls.VisitorsTab;


namespace DesktopClient.Model
{
    public class Visitor : BaseVisitor, IFiltered<Visitor>
    {
        /// <summary>
        /// SetCustomField stops adding new named fields once this visitor holds 10 of them, but
        /// fields that already exist can still have their values updated.
        /// </summary>
        private const int MaxCustomFields = 10;
        /// <summary>
        /// Kept as a string because UpdateMessages passes it to GetMessageHistory, which parses it.
        /// A plain refresh therefore asks the provider for one message.
        /// </summary>
        private const string DEFAULT_MESSAGE_LIMIT = "1";

        #region state

        /// <summary>
        /// Built once, at construction, by calling CreateSibling on each column registered globally
        /// at that moment. A column registered later reaches this visitor only through
        /// SetCustomField.
        /// </summary>
        private readonly ObservableCollection<CustomColumn> _customFields = new ObservableCollection<CustomColumn>(App.UI.CustomFields.Items.Select(c => c.CreateSibling()));
        private DateTime _lastUpdate = DateTime.Now;

        [PropertyDescription("prop_lastupdate", Position = 3, Hidden = true, ColumnWidth = 100, Converter = typeof(DateTimeConverter), ConverterParameter = "dd.MM.yyyy HH:mm")]
        public DateTime LastUpdate
        {
            get
            {
                return _lastUpdate;
            }
            set
            {
                if (value == _lastUpdate)
                    return;
                _lastUpdate = value;
                InvokePropertyChanged("LastUpdate");
            }
        }

        private bool _isTyping;

        public bool IsTyping
        {
            get
            {
                return _isTyping;
            }
            set
            {
                if (value == _isTyping)
                {
                    return;
                }

                _isTyping = value;
                InvokePropertyChanged("IsTyping");
            }
        }

        public ObservableCollection<CustomColumn> CustomFields
        {
            get { return _customFields; }
        }

        /// <summary>
        /// Looks up the field by Name. An unknown name adds a sibling of the column here and also
        /// registers the column globally. A known name only takes the new Value. If the changed
        /// field is the one DisplayName currently reads, the display name is refreshed.
        /// </summary>
        public void SetCustomField(CustomColumn column)
        {
            var existing = CustomFields.FirstOrDefault(c => c.Name == column.Name);

            if (existing == null)
            {
                if (CustomFields.Count >= MaxCustomFields)
                    return;

                CustomFields.Add(column.CreateSibling());
                App.UI.CustomFields.AddNewCustomColumn(column);
            }
            else
            {
                existing.Value = column.Value;
                if (existing == _displayNameCustomField)
                    UpdateDisplayName();
            }
        }

        /// <summary>
        /// Only raises the notification. DisplayName is computed on every read, so this is enough
        /// to make bindings pick up a changed custom field or a changed selected name field.
        /// </summary>
        public void UpdateDisplayName()
        {
            InvokePropertyChanged("DisplayName");
        }

        #endregion

        private VisitorState state = VisitorState.Browse;

        /// <summary>
        /// Resource keys in the order Chat, Online, Busy, Offline. StateOrder turns them into
        /// localized text.
        /// </summary>
        private static readonly List<string> StateOrderList = new List<string>
        {
            "status_Chat", "status_Online", "status_Busy", "status_Offline"
        };

        private static List<string> stateOrder;

        /// <summary>
        /// Localized lazily on first read and cached for the process, so a language change after
        /// that first read does not show up in this list.
        /// </summary>
        public static List<string> StateOrder { get { return stateOrder ?? (stateOrder = StateOrderList.Select(GetString.Get).ToList()); } }

        /// <summary>
        /// The getter reports Busy instead of Chat when another operator owns the chat. It
        /// lowercases CurrentOperator before comparing it with the connection's user name. For
        /// example, if the state is Chat and the operator is "Bob" while we are "alice", the getter
        /// returns Busy. The setter compares against the raw stored state, not against this
        /// adjusted value.
        /// </summary>
        [CopyProperty]
        public override VisitorState ChatState
        {
            get
            {
                if (state == VisitorState.Chat && !string.IsNullOrEmpty(CurrentOperator) && !string.IsNullOrEmpty(App.Connection.UserName) && CurrentOperator.ToLowerInvariant() != App.Connection.UserName)
                    return VisitorState.Busy;

                return state;
            }

            set
            {
                if (state == value)
                    return;

                // Both information lines are pushed with supervising false, so they appear only in
                // this operator's history and are not sent to co-operators.
                if (value == VisitorState.Offline)
                    PushInformation(GetString.Get("msg_UserHasGoneOffline"), supervising: false);

                if (value != VisitorState.Offline && state == VisitorState.Offline)
                    PushInformation(GetString.Get("msg_UserEnteredSite"), supervising: false);

                // When the visitor leaves, recent outgoing user messages that are still in
                // progress or have failed are flagged as gone. Recent means younger than the
                // delivery timeout plus 60 s; with a 30 s timeout, that covers messages sent in
                // the last 90 s.
                if (value == VisitorState.Offline)
                    RawMessageHistory.OfType<UserMessage>()
                        .Where(c => (DateTime.Now - c.TimeStamp).TotalSeconds < App.MessageDelivery.DeliveryTimeout.TotalSeconds + 60)
                        .Where(c => c.IsInProgress || c.IsFailed)
                        .Map(c => c.IsGone = true);

                // The new state is stored before the sort hook and the notifications run, so any
                // handler that reads ChatState sees the new value.
                state = value;

                if (UpdateVisitorSorting != null)
                    UpdateVisitorSorting(this);

                InvokePropertyChanged("ChatState");
                InvokePropertyChanged("StatusDescription");
                UpdateCanSendInvitation();
                InvokePropertyChanged("CanSendMessage");
                InvokePropertyChanged("CanBeRedirected");
            }
        }

        [PropertyDescription("prop_Status", Position = 10)]
        public string StatusDescription
        {
            get { return GetString.Get(ChatState.GetDescription()); }
        }

        /// <summary>
        /// Shows or hides the personal invitation element in the message manager to match
        /// CanSendInvitation, then notifies bindings. Every path that changes chat, operator or
        /// invite state calls this.
        /// </summary>
        private void UpdateCanSendInvitation()
        {
            if (CanSendInvitation)
                _messageManager.ShowPersonalInvitation();
            else
                _messageManager.HidePersonalInvitation();

            InvokePropertyChanged("CanSendInvitation");
        }

        /// <summary>
        /// Debug mode bypasses every rule. Otherwise the visitor must be browsing, no invitation
        /// may be pending, and more than 10 s must have passed since the last accept or reject.
        /// lastInvite starts at DateTime.MinValue, so the first invitation is never delayed.
        /// </summary>
        public bool CanSendInvitation
        {
            get
            {
                if (App.Debug.DebugMode)
                    return true;

                return ChatState == VisitorState.Browse
                    && InviteState != InviteState.Received
                    && DateTime.Now > lastInvite.AddSeconds(10);
            }
        }

        private string _phone = "";
        private DateTime _callTime = DateTime.Now;

        [PropertyDescription("prop_phone", Position = 1, Hidden = false, ColumnWidth = 100, Style = "phoneTemplate", Direct = true)]
        public string Phone
        {
            get { return _phone; }
            set
            {
                if (value == _phone)
                    return;
                _phone = value;
                InvokePropertyChanged("Phone");
            }
        }

        public DateTime CallTime
        {
            get { return _callTime; }
            set
            {
                if (value == _callTime) return;
                _callTime = value;
                InvokePropertyChanged("CallTime");
            }
        }

        /// <summary>
        /// Only a chat that another operator owns blocks sending, and even then sending is allowed
        /// while this operator is supervising it. Every other state returns true.
        /// </summary>
        public bool CanSendMessage
        {
            get
            {
                if (App.Debug.DebugMode)
                    return true;

                switch (ChatState)
                {
                    case VisitorState.Chat:
                        return true;
                    case VisitorState.Busy:
                        return IsSupervising;
                    case VisitorState.Browse:
                        return true;
                    case VisitorState.Offline:
                        return true;

                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// Tried in order: CustomName; then the globally selected name field (number or default
        /// gives "#login", IP, city or country plus login, or a custom field); then Name; and
        /// finally "#login". Here login is the lowercased Jid user name, or empty when Jid is null.
        /// </summary>
        [PropertyDescription("prop_id", Position = 0)]
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(CustomName))
                    return CustomName;

                var selectedName = App.UI.CustomFields.SelectedNameField;

                if (selectedName != null && !string.IsNullOrEmpty(selectedName.Field))
                {
                    var login = Jid == null ? "" : Jid.UserName.ToLower();
                    if (selectedName == VisitorsTab.ClientNameField.Number ||
                        selectedName == VisitorsTab.ClientNameField.Default)
                        return "#" + login;

                    if (selectedName == VisitorsTab.ClientNameField.Ip)
                        return Ip ?? "#" + login;

                    // City returns the localized "undefined" text when neither language variant is
                    // set. That text is the sentinel compared here, so an unknown city falls back
                    // to "#login".
                    if (selectedName == VisitorsTab.ClientNameField.City)
                        return City != GetString.Get("undefined") ? string.Format("{0} {1}", City, login) : "#" + login;

                    if (selectedName == VisitorsTab.ClientNameField.Country)
                        return Country != GetString.Get("undefined") ? string.Format("{0} {1}", Country, login) : "#" + login;

                    // The field is cached and looked up again only when the selected field name
                    // differs from the cached one. This cache is also the reference SetCustomField
                    // compares against.
                    if (_displayNameCustomField == null || _displayNameCustomField.Name != selectedName.Field)
                        _displayNameCustomField = CustomFields.FirstOrDefault(c => c.Name == selectedName.Field);

                    // Removes each markup tag with a non-greedy match, so "<b>Ann</b> Lee" shows
                    // as "Ann Lee". An empty field value falls through to Name.
                    if (_displayNameCustomField != null && !string.IsNullOrEmpty(_displayNameCustomField.Value))
                        return Regex.Replace(_displayNameCustomField.Value, @"<.*?>", string.Empty);
                }

                if (!string.IsNullOrEmpty(Name))
                    return Name;

                return string.Format("#{1}", GetString.Get("txt_Client"), Jid == null ? "" : Jid.UserName.ToLower());
            }
        }


        /// <summary>
        /// Holds the custom column that DisplayName last resolved. SetCustomField uses it to decide
        /// whether a value change must refresh the display name.
        /// </summary>
        private CustomColumn _displayNameCustomField;
        private string _name;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (value == _name)
                    return;
                _name = value;
                InvokePropertyChanged("Name");
            }
        }

        private JabberID _jid;

        /// <summary>
        /// DisplayName depends on the Jid user name, so both notifications are raised. Many senders
        /// here call Jid.ToString() or Jid.UserName without a null check, so they need Jid to be
        /// set first.
        /// </summary>
        public JabberID Jid
        {
            get
            {
                return _jid;
            }
            set
            {
                if (value == _jid)
                    return;
                _jid = value;
                InvokePropertyChanged("Jid");
                InvokePropertyChanged("DisplayName");
            }
        }

        /// <summary>
        /// Maps a property name to the time its block expires. BlockProperty writes entries and
        /// IsBlocked reads them and removes them lazily.
        /// </summary>
        private readonly Dictionary<string, DateTime> _blockedProperties = new Dictionary<string, DateTime>();

        private string _lastVisitorMessage;
        private InviteState inviteState;
        private string trigger;

        /// <summary>
        /// AddMessageHistory keeps this up to date: it holds the text of the latest incoming user
        /// message and is cleared when the operator sends a text message.
        /// </summary>
        public string LastVisitorMessage
        {
            get
            {
                return _lastVisitorMessage;
            }
            set
            {
                if (value == _lastVisitorMessage)
                    return;
                _lastVisitorMessage = value;
                InvokePropertyChanged("LastVisitorMessage");
            }
        }

        public int Relevance
        {
            // Weights: 10 per visit, 1 per page, 1 per 20 s on site, +10 when the invitation was
            // accepted, -30 when it was rejected. Example: 2 visits, 5 pages and 100 s, accepted,
            // give 20+5+5+10 = 40.
            get { return Visits * 10 + viewedPages + (int)TimeOnSite.TotalSeconds / 20 + (InviteState == InviteState.Accepted ? 10 : 0)
                                                                                                    + (InviteState == InviteState.Rejected ? -30 : 0); }
        }

        /// <summary>
        /// While the visitor is in Chat, a pending (Received) invitation reads as None, because the
        /// chat has superseded it. The stored value stays Received.
        /// </summary>
        [CopyProperty]
        public InviteState InviteState
        {
            get
            {
                if (ChatState == VisitorState.Chat && inviteState == InviteState.Received)
                    return InviteState.None;

                return inviteState;
            }
            set
            {
                // Leaving Received for Accepted or Rejected starts the 10 s cooldown checked in
                // CanSendInvitation. The timer re-evaluates the command after 11 s, just past that
                // window, so the invitation buttons re-enable without any other event.
                if (value == InviteState.Accepted && inviteState == InviteState.Received)
                {
                    lastInvite = System.DateTime.Now;
                    Utils.SetTimeout(() =>
                    {
                        UpdateCanSendInvitation();
                        InvokePropertyChanged("CanSendMessage");
                    }, 11000);
                }

                if (value == InviteState.Rejected && inviteState == InviteState.Received)
                {
                    lastInvite = System.DateTime.Now;
                    Utils.SetTimeout(() =>
                    {
                        UpdateCanSendInvitation();
                        InvokePropertyChanged("CanSendMessage");
                    }, 11000);
                }

                // The equality check comes after the cooldown handling. That order matters only
                // for transitions out of Received, which are never equal anyway; repeated
                // assignments of the same value raise nothing.
                if (inviteState == value)
                    return;

                inviteState = value;
                InvokePropertyChanged("InviteState");
                UpdateCanSendInvitation();
                InvokePropertyChanged("CanSendMessage");
                InvokePropertyChanged("DisplayInviteState");
            }
        }

        private string _id;

        /// <summary>
        /// UniqueId is derived from the string hash of Id each time Id changes, so the two always
        /// describe the same visitor.
        /// </summary>
        public override string Id
        {
            get
            {
                return _id;
            }
            set
            {
                if (value == _id)
                    return;
                _id = value;
                UniqueId = _id.GetHashCode();
                InvokePropertyChanged("Id");
            }
        }

        /// <summary>
        /// The "time" value also sets _timeTriggerShown, and nothing here ever resets that flag.
        /// </summary>
        [PropertyDescription("prop_trigger", Hidden = true, ColumnWidth = 100)]
        [CopyProperty]
        public string Trigger
        {
            get
            {
                return trigger;
            }
            set
            {
                if (trigger == value)
                    return;
                trigger = value;

                if (trigger == "time" && !_timeTriggerShown)
                    _timeTriggerShown = true;

                InvokePropertyChanged("Trigger");
            }
        }

        private bool _timeTriggerShown;

        /// <summary>
        /// Uses the current session's default welcome text when one exists and is not blank.
        /// Otherwise it uses the localized invitation text. SendInvitationCommand sends this.
        /// </summary>
        private string ActualWelcome
        {
            get
            {
                if (App.Provider.CurrentSession == null || string.IsNullOrWhiteSpace(App.Provider.CurrentSession.DefaultWelcome))
                    return GetString.Get("txt_invitation");
                return App.Provider.CurrentSession.DefaultWelcome;
            }
        }

        [NotUsed]
        [PropertyDescription("prop_inviteState", Position = 11, Hidden = true, ColumnWidth = 100)]
        public string DisplayInviteState
        {
            get { return GetString.Get(InviteState.GetDescription()); }
        }

        #region Environment.

        private string _ip;

        [PropertyDescription("prop_ip", Position = 4, Hidden = true, ColumnWidth = 100)]
        [CopyProperty]
        public string Ip
        {
            // An empty or null address reads as the localized "undefined" text, so bindings and
            // DisplayName never see null here.
            get
            {
                if (string.IsNullOrEmpty(_ip))
                    return GetString.Get("undefined");
                return _ip;
            }
            set
            {
                if (_ip == value)
                    return;
                _ip = value;
                InvokePropertyChanged("Ip");
            }
        }

        /// <summary>
        /// Optional static hook that ChatState and CurrentOperator invoke after each effective
        /// change. It lets the visitor list re-sort without subscribing to every visitor.
        /// </summary>
        public static Action<Visitor> UpdateVisitorSorting;

        private string _currentOperator;
        /// <summary>
        /// Written by the CurrentOperator setter just before it replaces the value. WasMine and the
        /// takeover notice read it.
        /// </summary>
        public string PreviousOperator;

        /// <summary>
        /// Keeps the old owner in PreviousOperator, then raises notifications for every property
        /// derived from ownership, including ChatState, whose Busy mapping depends on the operator.
        /// </summary>
        [CopyProperty]
        public string CurrentOperator
        {
            get
            {
                return _currentOperator;
            }
            set
            {
                if (_currentOperator == value)
                    return;
                PreviousOperator = _currentOperator;
                _currentOperator = value;
                HasCurrentOperator = !string.IsNullOrEmpty(_currentOperator);
                InvokePropertyChanged("CurrentOperator");
                InvokePropertyChanged("ChatState");
                InvokePropertyChanged("CurrentOperatorDisplayText");
                InvokePropertyChanged("StatusDescription");
                UpdateCanSendInvitation();
                InvokePropertyChanged("CanSendMessage");
                InvokePropertyChanged("CanBeRedirected");
                InvokePropertyChanged("IsMine");
                InvokePropertyChanged("WasMine");
                // show notifications if visitor was taken by another operator and previous operator is offline
                if (!string.IsNullOrEmpty(PreviousOperator) && !string.IsNullOrEmpty(_currentOperator) && !IsMine)
                {
                    // The previous owner is looked up among the known operators. A login that is
                    // missing from that list is treated the same as an offline operator.
                    var op = App.Operators.GetByLogin(PreviousOperator);
                    if (op == null || op.Status == OnlineState.Offline)
                        PushInformation(GetString.Get("msg_UserWasTakenByAnotherOperator"), supervising: false);
                }

                //treat that operator took chat as supervisor
                if (!IsMine)
                {
                    // Marking the chat as not mine is queued on the UI thread because it changes
                    // chat view state. It runs after this setter returns.
                    if (Chat != null)
                        App.Miscalenious.DoOnUIThreadAsync(Chat.ChatState.MarkAsNotMine);
                }

                if (UpdateVisitorSorting != null)
                    UpdateVisitorSorting(this);

                // Triggers a re-sort only when the list is currently sorted by operator. Other
                // setters follow the same pattern for their own columns.
                if (App.Visitors.SortColumn == VisitorSortColumns.CurrentOperator)
                    InvokeSortChanged();
            }
        }

        private bool _hasCurrentOperator;

        /// <summary>
        /// Kept as a stored flag, set only by the CurrentOperator setter, so that bindings get
        /// their own change notification.
        /// </summary>
        public bool HasCurrentOperator
        {
            get
            {
                return _hasCurrentOperator;
            }
            set
            {
                if (value == _hasCurrentOperator)
                    return;
                _hasCurrentOperator = value;
                InvokePropertyChanged("HasCurrentOperator");
            }
        }

        private bool _isSupervising;

        /// <summary>
        /// Switching supervision on reloads the message history through UpdateMessages, so the
        /// supervisor sees the existing conversation. Switching it off leaves the history as it is.
        /// </summary>
        public bool IsSupervising
        {
            get { return _isSupervising; }
            set
            {
                if (value == _isSupervising)
                    return;

                _isSupervising = value;
                InvokePropertyChanged("IsSupervising");

                if (_isSupervising)
                    UpdateMessages();
            }
        }

        /// <summary>
        /// Handles a batch from a co-operator. Each item is bound to this visitor and given the
        /// next order index. Corrections and file transfers get extra handling first. Redirects are
        /// added only once they have succeeded, a supervisor typing signal only drives the typing
        /// indicator, and everything else goes into the history.
        /// </summary>
        public void OnSupervisingNotifications(SupervisingCommands command, IList<BaseNotification> notifications)
        {
            foreach (var notification in notifications)
            {
                notification.Visitor = this;
                // The counter is bumped once per item, so a batch of three arriving while
                // MessageIndex is 7 gets indices 8, 9 and 10 in batch order.
                notification.OrderIndex = MessageIndex = MessageIndex + 1;

                if (notification is CorrectionMessage)
                {
                    var correction = (CorrectionMessage)notification;
                    // The original is found by MessageId in the visible history. If it is not
                    // loaded there, the correction changes nothing, although the correction itself
                    // still falls through to the final branch and is added.
                    var original = MessageHistory.FirstOrDefault(c => c.MessageId == correction.CorrectionOf) as TextMessage;
                    if (original != null)
                    {
                        original.OriginalMessage = original.Message;
                        original.Message = correction.Message;
                        original.IsCorrected = true;
                    }
                }

                if (notification is FileTransfer)
                {
                    var transfer = (FileTransfer)notification;
                    // Clearing IsLoaded before Load with supervising true makes the transfer load
                    // again in the supervisor's context.
                    transfer.IsLoaded = false;
                    transfer.Load(supervising: true);
                }

                if (notification is Redirect)
                {
                    var redirect = (Redirect)notification;
                    // Only an Ok redirect becomes a VisualRedirect. Redirects in any other status
                    // are dropped without entering the history.
                    if (redirect.Status == RedirectStatus.Ok)
                        AddMessageHistory(new VisualRedirect((Redirect)notification));
                }
                else if (notification is SupervisorTyping)
                {
                    _messageManager.SetSupervisorTyping();
                }
                else
                {
                    // A message aimed at operators rather than the visitor also flashes the tray
                    // and is routed to the chat window.
                    if (notification is SupervisingMessage) //it is a supervising message from other operator
                    {
                        App.Router.FlashTray(notification);
                        App.Router.HandleChat(notification);
                    }
                    // An outgoing text from the other operator means they have finished typing, so
                    // the indicator is cleared before the message is added.
                    if (notification is TextMessage && !notification.IsIncoming) // operator sees other operators writing
                    {
                        _messageManager.ClearSupervisorTyping();
                    }
                    AddMessageHistory(notification);
                }
            }
        }

        private string _operatorDisplayName;

        [CopyProperty]
        public string OperatorDisplayName
        {
            get
            {
                return _operatorDisplayName;
            }
            set
            {
                if (value == _operatorDisplayName)
                    return;
                _operatorDisplayName = value;
                InvokePropertyChanged("OperatorDisplayName");
                InvokePropertyChanged("CurrentOperatorDisplayText");
            }
        }

        /// <summary>
        /// Resolved on every read from the operator list by login, so a renamed operator shows
        /// correctly as soon as the binding refreshes.
        /// </summary>
        [PropertyDescription("prop_currentOperator", Position = 12, Hidden = true, ColumnWidth = 100)]
        public string CurrentOperatorDisplayText
        {
            get
            {
                return App.Operators.GetNameByLogin(CurrentOperator);
            }
        }

        private string _os;

        [CopyProperty]
        public string Os
        {
            get
            {
                return _os;
            }
            set
            {
                if (value == _os)
                    return;
                _os = value;
                InvokePropertyChanged("Os");
                InvokePropertyChanged("OsWithIcon");
            }
        }

        /// <summary>
        /// Shared across all visitors and keyed by the full OS string. Each distinct string is
        /// matched against the icon table only once per process.
        /// </summary>
        static Dictionary<string, TextWithIcon> _osWithIcons = new Dictionary<string, TextWithIcon>();

        TextWithIcon? _osWithIcon;

        [PropertyDescription("prop_os", Position = 13, Hidden = true, ColumnWidth = 100, Style = "textWithImageTemplate", SelectableStyle = "selectableTextWithImageTemplate")]
        public TextWithIcon OsWithIcon
        {
            // An empty OS gives TextWithIcon.Empty. Otherwise the cache is consulted, and a miss
            // runs SimpleIconSelector and stores the result.
            get
            {
                if (String.IsNullOrEmpty(Os))
                    return TextWithIcon.Empty;
                TextWithIcon result;
                if (!_osWithIcons.TryGetValue(Os, out result))
                {
                    _osWithIcon = SimpleIconSelector(Os, new Dictionary<string, string> { { "windows", "Os/xp.png" }, { "windows xp", "Os/xp.png" }, { "windows 7", "Os/win7.png" }, { "windows 8", "Os/win7.png" }, { "linux", "Os/linux.png" }, { "mac", "Os/mac.png" }, { "iOS", "Os/mac.png" }, { "ios", "Os/mac.png" }, { "android", "Os/android.png" } });
                    _osWithIcons[Os] = _osWithIcon.Value;
                    return _osWithIcon.Value;
                }
                return result;
            }
        }

        /// <summary>
        /// The image path is built from the country code, or from "unknown" when no code is set.
        /// </summary>
        public string CountryFlag
        {
            get
            {
                return string.Format("/Media/Images/Countries/{0}.png", (CountryCode ?? "unknown"));
            }
        }

        /// <summary>
        /// Same caching scheme as _osWithIcons, keyed by BrowserName only. BrowserType and
        /// BrowserVersion raise a Browser notification but do not change which icon is chosen.
        /// </summary>
        static readonly Dictionary<string, TextWithIcon> _browsers = new Dictionary<string, TextWithIcon>();

        TextWithIcon? _browser;

        [PropertyDescription("prop_browser", Position = 14, Hidden = true, ColumnWidth = 100, Style = "textWithImageTemplate", SelectableStyle = "selectableTextWithImageTemplate")]
        public TextWithIcon Browser
        {
            get
            {
                if (String.IsNullOrEmpty(BrowserName))
                    return TextWithIcon.Empty;
                TextWithIcon result;
                if (!_browsers.TryGetValue(BrowserName, out result))
                {
                    _browser = SimpleIconSelector(BrowserName, new Dictionary<string, string> { { "chrome", "Browsers/chrome.png" }, { "firefox", "Browsers/firefox.png" }, { "explorer", "Browsers/ie.png" }, { "opera", "Browsers/opera.png" }, { "safari", "Browsers/safari.png" }, { "android", "Browsers/android.png" } });
                    _browsers[BrowserName] = _browser.Value;
                    return _browser.Value;
                }
                return result;
            }
        }

        /// <summary>
        /// A null source gives an item with empty text. Otherwise the first table key contained in
        /// the source, ignoring case, supplies the icon, and the full source text is kept as the
        /// label. For example, "Mozilla Firefox" contains "firefox" and gets the firefox icon.
        /// </summary>
        public static TextWithIcon SimpleIconSelector(string src, Dictionary<string, string> dic)
        {
            if (src == null)
                return TextWithIcon.Get("");
            foreach (var keyValue in dic)
            {
                if (src.Contains(keyValue.Key, StringComparison.OrdinalIgnoreCase))
                    return TextWithIcon.Get(src, "/Media/Images/" + keyValue.Value);
            }
            // After the loop, the longest key that the source starts with (case-sensitive) is
            // tried. If none matches, the text is returned with a null icon.
            var item = dic.Where(c => src.StartsWith(c.Key)).OrderByDescending(c => c.Key.Length).Select(c => c.Value).FirstOrDefault();
            return !String.IsNullOrEmpty(item) ? TextWithIcon.Get(src, "/Media/Images/" + item) : TextWithIcon.Get(src, null);
        }

        private string _organization;

        [PropertyDescription("prop_organization", Position = 3, ColumnWidth = 100)]
        public string Organization
        {
            get
            {
                return _organization;
            }

            set
            {
                if (value == _organization)
                    return;
                _organization = value;
                InvokePropertyChanged("Organization");
            }
        }

        private string _browserName;
        private string _browserType;
        private string _browserVersion;

        [CopyProperty]
        public string BrowserName
        {
            get
            {
                return _browserName;
            }
            set
            {
                if (value == _browserName)
                    return;
                _browserName = value;
                InvokePropertyChanged("BrowserName");
                InvokePropertyChanged("Browser");
            }
        }

        [CopyProperty]
        public string BrowserType
        {
            get
            {
                return _browserType;
            }
            set
            {
                if (value == _browserType)
                    return;
                _browserType = value;
                InvokePropertyChanged("BrowserType");
                InvokePropertyChanged("Browser");
            }
        }

        [CopyProperty]
        public string BrowserVersion
        {
            get
            {
                return _browserVersion;
            }
            set
            {
                if (value == _browserVersion)
                    return;
                _browserVersion = value;
                InvokePropertyChanged("BrowserVersion");
                InvokePropertyChanged("Browser");
            }
        }

        private string _currentUrl;

        [CopyProperty]
        public string CurrentUrl
        {
            get
            {
                return _currentUrl;
            }
            set
            {
                if (value == _currentUrl)
                    return;
                _currentUrl = value;
                InvokePropertyChanged("CurrentUrl");
                InvokePropertyChanged("DisplayCurrentUrl");
                if (App.Visitors.SortColumn == VisitorSortColumns.CurrentUrl)
                    InvokeSortChanged();
            }
        }

        /// <summary>
        /// The special value "standalone" is shown as localized text. Any other value, including
        /// null, is shown unchanged.
        /// </summary>
        [PropertyDescription("prop_url", Position = 6, Style = "linkTemplate", SelectableStyle = "selectablelinkTemplateConditional")]
        [CopyProperty]
        public string DisplayCurrentUrl
        {
            get
            {
                if (_currentUrl == "standalone")
                    return GetString.Get("txt_standalone");
                return _currentUrl;
            }
        }

        private string _currentPageTitle;

        [CopyProperty]
        [PropertyDescription("prop_pageTitle", Position = 7)]
        public string CurrentPageTitle
        {
            get
            {
                return _currentPageTitle;
            }
            set
            {
                if (value == _currentPageTitle)
                    return;
                _currentPageTitle = value;
                InvokePropertyChanged("CurrentPageTitle");
            }
        }

        private string _referrer;

        [CopyProperty]
        public string Referrer
        {
            get
            {
                return _referrer;
            }
            set
            {

                if (value == _referrer)
                    return;
                _referrer = value;
                InvokePropertyChanged("Referrer");
                InvokePropertyChanged("Keywords");
                if (App.Visitors.SortColumn == VisitorSortColumns.viewedPages)
                    InvokeSortChanged();
            }
        }

        /// <summary>
        /// Search keywords parsed from the referrer are preferred. If none are found, the raw
        /// referrer is shown, and an empty referrer shows the localized direct-visit label.
        /// </summary>
        [PropertyDescription("prop_referrer", Position = 5, Style = "linkWithImageTemplate", SelectableStyle = "selectableLinkWithImageTemplate")]
        public TextWithIcon Keywords
        {
            get
            {
                var extract = KeywordsExtractor.Extract(Referrer);
                return extract ?? TextWithIcon.Get(String.IsNullOrEmpty(Referrer) ? GetString.Get("txt_DirectReferrer") : Referrer);
            }
        }

        /// <summary>
        /// Chooses the Russian or English value by the app language and substitutes the localized
        /// "undefined" text when the chosen value is empty. DisplayName relies on that
        /// substitution.
        /// </summary>
        [PropertyDescription("prop_city", Position = 2, ColumnWidth = 150)]
        public string City
        {
            get
            {
                var result = App.Language == SupportedLanguages.ru ? City_ru : City_en;
                if (String.IsNullOrEmpty(result))
                    return GetString.Get("undefined");
                return result;
            }
            set
            {

            }
        }

        /// <summary>
        /// Chooses by language like City, but returns the chosen value as it is, including null.
        /// </summary>
        [PropertyDescription("prop_country", Position = 1, ColumnWidth = 100)]
        public string Country
        {
            get
            {
                return App.Language == SupportedLanguages.ru ? Country_ru : Country_en;
            }
            set
            {

            }
        }

        private string _city_ru;
        private string _country_ru;
        private string _city_en;
        private string _country_en;

        [CopyProperty]
        public string City_ru
        {
            get
            {
                return _city_ru;
            }
            set
            {
                if (value == _city_ru)
                    return;
                _city_ru = value;
                InvokePropertyChanged("City_ru");
                InvokePropertyChanged("City");
            }
        }

        [CopyProperty]
        public string Country_ru
        {
            get
            {
                return _country_ru;
            }
            set
            {
                if (value == _country_ru)
                    return;
                _country_ru = value;
                InvokePropertyChanged("Country_ru");
                InvokePropertyChanged("Country");
            }
        }

        [CopyProperty]
        public string City_en
        {
            get
            {
                return _city_en;
            }
            set
            {
                if (value == _city_en)
                    return;
                _city_en = value;
                InvokePropertyChanged("City_en");
                InvokePropertyChanged("City");
            }
        }

        [CopyProperty]
        public string Country_en
        {
            get
            {
                return _country_en;
            }
            set
            {
                if (value == _country_en)
                    return;
                _country_en = value;
                InvokePropertyChanged("Country_en");
                InvokePropertyChanged("Country");
            }
        }

        private string _countryCode;

        public string CountryCode
        {
            get
            {
                return _countryCode;
            }
            set
            {
                if (value == _countryCode)
                    return;
                _countryCode = value;
                InvokePropertyChanged("CountryCode");
            }
        }

        private string _latitude;

        public string Latitude
        {
            get
            {
                return _latitude;
            }
            set
            {
                if (value == _latitude)
                    return;
                _latitude = value;
                InvokePropertyChanged("Latitude");
            }
        }

        private string _longitude;

        public string Longitude
        {
            get
            {
                return _longitude;
            }
            set
            {
                if (value == _longitude)
                    return;
                _longitude = value;
                InvokePropertyChanged("Longitude");
            }
        }
        #endregion


        /// <summary>
        /// Source of order indices for items added to this visitor's history. It is bumped by
        /// PrepareMessage, PushInformation, AddMessageHistory, supervising batches and
        /// AcceptRedirect, so ordering follows the order in which items were created locally.
        /// </summary>
        public int MessageIndex
        {
            get
            {
                return _messageIndex;
            }
            set
            {
                if (value == _messageIndex)
                    return;
                _messageIndex = value;
                InvokePropertyChanged("MessageIndex");
            }
        }

        public Chat Chat { get; set; }
        public int CompanyId { get; set; }
        public string FirstMessage { get; set; }

        private bool _isBanned;
        private string _customName;
        private int _messageIndex;

        #region Redirection

        /// <summary>
        /// Debug mode always allows redirection. Otherwise the redirect feature must be enabled,
        /// the visitor must be in Chat as seen by this operator (not Busy), and no other
        /// redirection may be in progress.
        /// </summary>
        public bool CanBeRedirected
        {
            get
            {
                if (App.Debug.DebugMode)
                    return true;

                if (App.Features.Redirect.IsEnabled == false)
                    return false;

                return ChatState == VisitorState.Chat && !IsRedirectionActive;
            }
        }
        /// <summary>
        /// Raises the notification separately so that code changing IsRedirectionActive or the
        /// operation state can force the redirect button to refresh.
        /// </summary>
        protected void NotifyOfRedirectionAvailabilityChange()
        {
            InvokePropertyChanged("CanBeRedirected");
        }

        private bool _isRedirectionActive;

        public bool IsRedirectionActive
        {
            get
            {
                return _isRedirectionActive;
            }
            set
            {
                if (value == _isRedirectionActive)
                    return;
                _isRedirectionActive = value;
                InvokePropertyChanged("IsRedirectionActive");
                InvokePropertyChanged("CanBeRedirected");
            }
        }

        private Redirect _currentRedirection;

        public Redirect CurrentRedirection
        {
            get
            {
                return _currentRedirection;
            }
            set
            {
                if (value == _currentRedirection)
                    return;
                _currentRedirection = value;
                InvokePropertyChanged("CurrentRedirection");
            }
        }

        #endregion

        #region VisitorInfo

        private int _viewedPages;

        [CopyProperty]
        [PropertyDescription("prop_PageViews", Position = 16, ColumnWidth = 100)]
        public int viewedPages
        {
            get
            {
                return _viewedPages;
            }
            set
            {
                if (value == _viewedPages)
                    return;
                _viewedPages = value;
                InvokePropertyChanged("viewedPages");
                InvokePropertyChanged("Relevance");
                if (App.Visitors.SortColumn == VisitorSortColumns.viewedPages)
                    InvokeSortChanged();
            }
        }

        private int _visits;

        [PropertyDescription("prop_Visits", Position = 15, Hidden = true, ColumnWidth = 100)]
        [CopyProperty]
        public int Visits
        {
            get
            {
                return _visits;
            }
            set
            {
                if (value == _visits)
                    return;
                _visits = value;
                InvokePropertyChanged("Visits");
                InvokePropertyChanged("Relevance");
                if (App.Visitors.SortColumn == VisitorSortColumns.Visits)
                    InvokeSortChanged();
            }
        }

        DateTime TimeOnSiteReceived;
        // в TimeOnSiteDefault пишется время, которое было прислано в запросе get
        // в TimeOnSite время, присланное в запросе + время, прошедшее с момента запроса
        TimeSpan _timeOnSiteDefault;
        /// <summary>
        /// Adds the time elapsed since the server value arrived and rounds to whole seconds. For
        /// example, 60 s received 12.6 s ago gives 72.6, which is shown as 73 s.
        /// </summary>
        public void UpdateTimeOnSite()
        {
            var tempTimeOnSite = TimeOnSiteDefault + (DateTime.Now - TimeOnSiteReceived);
            TimeOnSite = TimeSpan.FromSeconds(Math.Round(tempTimeOnSite.TotalSeconds));
        }

        //Время, которое прислано в запросе get
        public TimeSpan TimeOnSiteDefault
        {
            get
            {
                return _timeOnSiteDefault;
            }
            set
            {
                // TimeOnSite is set first, so bindings see the server value immediately. Then the
                // baseline and its arrival time are stored for later UpdateTimeOnSite calls.
                if (_timeOnSiteDefault == value)
                    return;
                TimeOnSite = value;
                _timeOnSiteDefault = value;
                TimeOnSiteReceived = DateTime.Now;
            }
        }

        private TimeSpan _timeOnSite;

        [PropertyDescription("prop_TimeOnSite", Position = 17, ColumnWidth = 100)]
        [CopyProperty]
        public TimeSpan TimeOnSite
        {
            get
            {
                return _timeOnSite;
            }
            set
            {
                if (value == _timeOnSite)
                    return;

                _timeOnSite = value;
                InvokePropertyChanged("TimeOnSite");
                InvokePropertyChanged("Relevance");
                if (App.Visitors.SortColumn == VisitorSortColumns.TimeOnSite)
                    InvokeSortChanged();
            }
        }

        public bool IsBanned
        {
            get
            {
                return _isBanned;
            }
            set
            {
                if (value == _isBanned)
                    return;
                _isBanned = value;
                InvokePropertyChanged("IsBanned");
            }
        }

        /// <summary>
        /// Takes priority over every other source in DisplayName. Rename sets it and protects it
        /// with a 15 s block.
        /// </summary>
        public string CustomName
        {
            get
            {
                return _customName;
            }
            set
            {
                if (value == _customName)
                    return;
                _customName = value;
                InvokePropertyChanged("CustomName");
                InvokePropertyChanged("DisplayName");
            }
        }

        #endregion

        /// <summary>
        /// Shared sentinel with Id "-1". CreatedBy "empty" makes it recognizable in ToString
        /// output.
        /// </summary>
        public static readonly Visitor Empty = new Visitor
        {
            Id = "-1",
            CustomName = "<<<Empty>>>",
            CreatedBy = "empty"
        };

        /// <summary>
        /// Collects, once per process through reflection, every public property carrying a
        /// PropertyDescriptionAttribute, paired with its attribute and built in ascending Position
        /// order. Properties without the attribute, such as Phone's CallTime, are not included.
        /// </summary>
        public static Dictionary<string, PropertyDescriptionAttribute> Properties = typeof(Visitor).GetProperties()
            .Select(p => new { p.Name, Attr = p.GetCustomAttributes(typeof(PropertyDescriptionAttribute), false) })
            .Where(a => a.Attr.Length > 0)
            .Select(a => new KeyValuePair<string, PropertyDescriptionAttribute>(a.Name, a.Attr[0] as PropertyDescriptionAttribute))
            .OrderBy(a => a.Value.Position)
            .ToDictionary(a => a.Key, a => a.Value);

        public static Dictionary<string, PropertyDescriptionAttribute> SelectableProperties;
        public static List<PropertyInfo> StanzaProperties;

        public string CreatedBy = "unknown";
        public readonly DateTime Created = DateTime.Now;
        public RedirectOperation RedirectOperation = new RedirectOperation();

        private readonly MessageManager _messageManager;
        private readonly DynamicLog _log = new DynamicLog("Visitor");
        private Invitation _invitation;
        /// <summary>
        /// The time of the last accept or reject of an invitation. CanSendInvitation blocks new
        /// invitations until 10 s after it.
        /// </summary>
        DateTime lastInvite = DateTime.MinValue;

        public bool HasActivity;

        /// <summary>
        /// For example, a supervised Busy visitor gives "Visitor#42 Busy bob supervising unknown".
        /// A missing operator leaves a blank between the state and the flags.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Visitor#{0} {1} {2}{3}{4} {5}", Id, ChatState, CurrentOperator, IsSupervising ? " supervising" : "", IsBanned ? " banned" : "", CreatedBy);
        }

        /// <summary>
        /// The message manager is created here because it needs this instance. CompanyId starts at
        /// -1 until a caller assigns it.
        /// </summary>
        public Visitor()
        {
            _messageManager = new MessageManager(this);
            NotificationHistory = new ObservableCollection<BaseNotification>();
            CompanyId = -1;
        }

        /// <summary>
        /// Returns true only while the stored expiry is still in the future. An expired entry is
        /// removed on that same call, so the dictionary shrinks only when it is queried.
        /// </summary>
        public bool IsBlocked(string name)
        {
            if (!_blockedProperties.ContainsKey(name))
                return false;

            var expire = _blockedProperties[name];

            if (expire < DateTime.Now)
            {
                _blockedProperties.Remove(name);
                return false;
            }

            return true;
        }

        private ObservableCollection<BaseNotification> _notificationHistory;

        public ObservableCollection<BaseNotification> NotificationHistory
        {
            get
            {
                return _notificationHistory;
            }
            set
            {
                if (value == _notificationHistory)
                    return;

                _notificationHistory = value;
                InvokePropertyChanged("NotificationHistory");
            }
        }

        private bool isHistoryDirty = true;

        /// <summary>
        /// The first read after construction, or after MarkHistoryDirty, starts an asynchronous
        /// reload and returns the manager's collection at once. Fetched items arrive in that same
        /// collection later, on the UI thread.
        /// </summary>
        public ObservableCollection<BaseNotification> MessageHistory
        {
            get
            {
                if (isHistoryDirty)
                {
                    isHistoryDirty = false;
                    UpdateMessages();
                }
                return _messageManager.Notifications;
            }
        }

        /// <summary>
        /// Gives the same collection without starting a reload. The ChatState setter uses it so
        /// that a state change does not trigger a history fetch.
        /// </summary>
        public ObservableCollection<BaseNotification> RawMessageHistory { get { return _messageManager.Notifications; } }

        /// <summary>
        /// Makes the next MessageHistory read fetch from the provider again. GetMessageHistory also
        /// sets this when it finds the connection down.
        /// </summary>
        public void MarkHistoryDirty()
        {
            isHistoryDirty = true;
        }

        /// <summary>
        /// Runs the fetch on a background task and hands the result to the message manager on the
        /// UI thread. With no limit and all false, the limit becomes "1"; with all true and no
        /// limit, the limit stays null and the whole history is requested.
        /// </summary>
        public void UpdateMessages(string limit = null, bool all = false)
        {
            App.Miscalenious.Async(() =>
            {
                if (string.IsNullOrEmpty(limit) && !all)
                    limit = DEFAULT_MESSAGE_LIMIT;
                var history = GetMessageHistory(limit);
                App.Miscalenious.DoOnUIThreadAsync(() =>
                {
                    _messageManager.Add(history);
                });
            }, name: "UpdateMessages");
        }

        public ObservableCollection<BaseNotification> GetMessageHistory(string limit)
        {
            // While offline, returns an empty collection and marks the history dirty, so the next
            // MessageHistory read tries again.
            if (!App.Connection.IsConnected)
            {
                isHistoryDirty = true;
                return new ObservableCollection<BaseNotification>();
            }

            int? lim = null;

            // The limit must be an integer string; a non-numeric value makes int.Parse throw. Null
            // or empty means no limit.
            if (!string.IsNullOrEmpty(limit))
                lim = int.Parse(limit);

            // Needs a non-null Jid. The provider also returns the date of the first stored
            // message, which decides whether older history can still be loaded.
            var temp = App.Provider.GetMessageHistory(Jid.UserName.ToLower(), out FirstMessageDate, lim);
            // Fetched items are bound to this visitor and their OrderIndex is cleared, so they
            // carry no local sequence number from MessageIndex.
            temp.ForEach(m => { m.Visitor = this; m.OrderIndex = null; });

            _messageManager.UpdateHistoryAvailability(FirstMessageDate);

            return new ObservableCollection<BaseNotification>(temp);
        }


        private DateTime? FirstMessageDate = null;

        /// <summary>
        /// Creates a notification of type T with its timestamp, visitor, sender, recipient and the
        /// next order index filled in. The text goes into the slot that fits the type: Message for
        /// user messages, Data for commands, Content for containers; other types ignore it. Jid
        /// must be set.
        /// </summary>
        public T PrepareMessage<T>(string text = null)
            where T : BaseNotification
        {
            T n = Activator.CreateInstance<T>();
            n.TimeStamp = DateTime.Now;
            n.Visitor = this;

            if (n is IDisplayableNotification)
                (n as IDisplayableNotification).DisplayName = App.Connection.DisplayName;

            n.From = App.Connection.UserID;
            n.To = Jid.ToString();
            n.OrderIndex = ++MessageIndex;
            if (n is IUserMessage)
                (n as IUserMessage).Message = text;
            else if (n is CommandNotification)
                (n as CommandNotification).Data = text;
            else if (n is NotificationContainer)
                (n as NotificationContainer).Content = text;
            return n;
        }

        /// <summary>
        /// Puts arbitrary UI content into the history as a removable item. The container's remove
        /// action takes it back out of the message manager, which is how SendFile drops its
        /// progress bar.
        /// </summary>
        public NotificationContainer AddMessageContainer(object content, bool headerVisible = false)
        {
            var n = PrepareMessage<NotificationContainer>();
            if (headerVisible)
                n.HeaderVisibility = Visibility.Visible;
            n.Content = content;
            n.RemoveAction = RemoveNotificationContainer;
            AddMessageHistory(n);
            return n;
        }

        void RemoveNotificationContainer(NotificationContainer container)
        {
            _messageManager.Remove(container);
        }

        /// <summary>
        /// Returns null and sends nothing when disconnected. Otherwise it prepares the item, lets
        /// the caller initialize it, adds it to the history, adjusts state, copies it to
        /// co-operators, and hands it to the provider. Text messages ask for delivery confirmation
        /// by default unless requireConfirmation overrides that.
        /// </summary>
        public T SendMessage<T>(string text, bool addToHistory = true, bool addStoreAttribute = false, Action<T> initialize = null, bool? requireConfirmation = null)
            where T : BaseNotification
        {
            if (!App.Connection.IsConnected)
            {
                Log.Information("Visitor", "[Not connected] Cannot send message {0}", text);
                return null;
            }

            var notification = PrepareMessage<T>(text);

            if (initialize != null)
                initialize.Invoke(notification);


            if (addToHistory)
                AddMessageHistory(notification);

            // Messages sent to an offline visitor are flagged gone right away, as the inline
            // comment explains.
            if (ChatState == VisitorState.Offline)
            {
                if (notification is UserMessage)
                    (notification as UserMessage).IsGone = true; // otherwise, the messages are displayed after visitor enters site again
            }

            // The first text or cobrowse item sent to a browsing visitor moves the state to Chat
            // locally and blocks ChatState for 10 s.
            if (ChatState == VisitorState.Browse)
                if (notification is TextMessage || notification is Cobrowse)
                {
                    ChatState = VisitorState.Chat;
                    BlockProperty("ChatState", 10);
                }

            SendSupervisingNotification(notification);
            // OnDeliveryNotification is passed as the delivery callback, so each confirmed or
            // failed user message is counted in the business log.
            App.Provider.Notify(notification, requireConfirmation ?? notification is TextMessage, OnDeliveryNotification, addStoreAttribute);

            App.RealtimeStatistics.Signal.Set();
            return notification;
        }

        /// <summary>
        /// Sends through the supervising channel registered for this visitor's Id. Any exception,
        /// including a missing entry for this Id, is logged and swallowed, so sending to the
        /// visitor is never interrupted by a supervising problem.
        /// </summary>
        private void SendSupervisingNotification(BaseNotification notification)
        {
            try
            {
                App.Supervising[Id].SendNotifications(new List<BaseNotification> { notification }, notification.DuplicateToAllOperators);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Visitor", "Error while sending supervising notification");
            }
        }

        /// <summary>
        /// Counts the outcome from the message's own flags rather than from the ok argument. A
        /// failed message is counted as failed-offline when it was flagged gone and as failed
        /// otherwise; anything else counts as delivered. Non-user notifications are ignored.
        /// </summary>
        private void OnDeliveryNotification(bool ok, BaseNotification notification)
        {
            var userMessage = notification as UserMessage;

            if (userMessage == null)
                return;

            if (userMessage.IsFailed)
            {
                if (userMessage.IsGone)
                    App.BusinessLog.MessageFailedOffline.RegisterUsage();
                else
                    App.BusinessLog.MessageFailed.RegisterUsage();
            }
            else
                App.BusinessLog.MessageDelivered.RegisterUsage();
        }

        /// <summary>
        /// Empty text or a disabled invitation feature sends nothing. Otherwise the invitation is
        /// sent, the state moves to Received and InviteState is blocked for 4 s.
        /// </summary>
        public void SendInvitation(string text)
        {
            if (text.Length == 0)
                return;

            if (!App.Features.Invitation.IsEnabled)
                return;

            _invitation = SendMessage<Invitation>(text);
            InviteState = InviteState.Received;
            BlockProperty("InviteState", 4);
        }

        /// <summary>
        /// Co-operators always get a supervisor-typing signal. The visitor gets a typing "start"
        /// only when this operator is not merely supervising, and that notification is not added to
        /// the history. A NotConnectedException from that send is ignored.
        /// </summary>
        public void SendTypingNotification()
        {
            SendSupervisingNotification(new SupervisorTyping());

            if (IsSupervising)
                return;

            try
            {
                SendMessage<Typing>("start", false);
            }
            catch (NotConnectedException) {}
        }

        #region Notifications

        /// <summary>
        /// Fills in addressing, timestamp and visitor on a notification built elsewhere. Nothing
        /// happens when Jid is null. The supervising and history flags are independent of each
        /// other.
        /// </summary>
        private void PushNotification(BaseNotification notification, bool addToHistory = true, bool supervising = true)
        {
            if (Jid == null)
                return;

            notification.To = Jid.ToString();
            notification.From = App.Connection.UserID;
            notification.TimeStamp = DateTime.Now;
            notification.Visitor = this;

            if (supervising)
                SendSupervisingNotification(notification);

            if (addToHistory)
                AddMessageHistory(notification);
        }

        /// <summary>
        /// Information lines take their order index when they are created. Callers that pass
        /// supervising false keep the line local to this operator.
        /// </summary>
        public void PushInformation(string text, bool supervising = true)
        {
            PushNotification(new Information { Message = text, OrderIndex = ++MessageIndex }, supervising: supervising);
        }

        /// <summary>
        /// The usage counter is registered before the availability check, so refused attempts are
        /// counted too. A refused attempt is logged and leaves every state unchanged.
        /// </summary>
        public void PushRedirect(Redirect redirect)
        {
            App.BusinessLog.OperatorRedirect.RegisterUsage();

            if (!CanBeRedirected)
            {
                Log.Critical("VisitorRedirection", "Cannot redirect user while another redirection is active", ToString());
                return;
            }

            CurrentRedirection = redirect;

            RedirectOperation.Start();

            IsRedirectionActive = true;
            NotifyOfRedirectionAvailabilityChange();

            // The redirect is mirrored to co-operators without being added to the history here.
            // HandleRedirect adds the visual entry for outgoing requests.
            PushNotification(redirect, addToHistory: false);

            HandleRedirect(redirect);
        }

        #endregion

        /// <summary>
        /// Sends a cobrowse mouse toggle straight to the provider. It is neither mirrored to
        /// co-operators nor added to the history.
        /// </summary>
        public void ToggleMouse(bool enabled)
        {
            var n = PrepareMessage<Cobrowse>();
            n.ToggleMouse = enabled;
            App.Provider.Notify(n);
        }

        #region MouseDataReceived event

        public event EventHandler<VisitorCobrowseEventArgs> MouseDataReceived;

        protected virtual void OnMouseDataReceived(string data)
        {
            var handler = MouseDataReceived;
            if (handler != null) handler(this, new VisitorCobrowseEventArgs(data));
        }

        #endregion

        #region CobrowseDataReceived event

        public event EventHandler<VisitorCobrowseEventArgs> CobrowseDataReceived;

        protected virtual void OnCobrowseDataReceived(string data)
        {
            var handler = CobrowseDataReceived;
            if (handler != null) handler(this, new VisitorCobrowseEventArgs(data));
        }

        #endregion

        /// <summary>
        /// Anything other than a Cobrowse is ignored. Mouse payloads and page payloads go to
        /// separate events, so listeners can handle pointer updates on their own.
        /// </summary>
        public void HandleCobrowse(BaseNotification m)
        {
            if (!(m is Cobrowse))
                return;

            if ((m as Cobrowse).IsMouseNotification)
            {
                OnMouseDataReceived((m as Cobrowse).Data);
            }
            else
            {
                OnCobrowseDataReceived((m as Cobrowse).Data);
            }
        }

        /// <summary>
        /// Sets or extends a block that expires the given number of seconds from now. A second call
        /// replaces the earlier expiry rather than adding to it.
        /// </summary>
        public void BlockProperty(string property, int seconds)
        {
            var tilldate = DateTime.Now.AddSeconds(seconds);
            if (!_blockedProperties.ContainsKey(property))
                _blockedProperties.Add(property, tilldate);
            else
                _blockedProperties[property] = tilldate;
        }

        /// <summary>
        /// With no explicit original, the last TextMessage in the loaded history is corrected. The
        /// history is changed locally first; then a CorrectionMessage that points at the original's
        /// MessageId goes to co-operators and to the provider. Nothing happens if no text message
        /// is loaded.
        /// </summary>
        public void Correct(string newMessage, TextMessage original = null)
        {
            if (original == null) original = MessageHistory.OfType<TextMessage>().LastOrDefault();
            if (original == null) return;

            original.IsCorrected = true;
            original.OriginalMessage = original.Message;
            original.Message = newMessage;

            var n = PrepareMessage<CorrectionMessage>(newMessage);
            n.CorrectionOf = original.MessageId;
            SendSupervisingNotification(n);
            App.Provider.Notify(n);
        }

        /// <summary>
        /// Items that already carry an OrderIndex keep it, so indices assigned earlier are not
        /// renumbered.
        /// </summary>
        public void AddMessageHistory(BaseNotification message)
        {
            if (message.OrderIndex == null)
                message.OrderIndex = ++MessageIndex;

            _messageManager.Add(message);

            var msg = message as IUserMessage;

            // An incoming user message with text becomes the last visitor message, and an outgoing
            // text message clears it. Incoming messages without text and other outgoing types
            // leave it unchanged.
            if (message.IsIncoming && msg != null && !string.IsNullOrEmpty(msg.Message))
                LastVisitorMessage = msg.Message;
            else if (!message.IsIncoming && message is TextMessage)
                LastVisitorMessage = "";
        }

        #region Visitor Meta
        private VisitorMeta _meta;
        /// <summary>
        /// Created on first read from the Jid user name and cached for the lifetime of this object,
        /// so Jid must be set before the first read.
        /// </summary>
        public VisitorMeta Meta
        {
            get { return _meta ?? (_meta = VisitorMeta.Create(Jid.UserName)); }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Each read of a command property builds a new RelayCommand. The availability check is
        /// re-evaluated whenever the named property ("ChatState" here) raises a change
        /// notification.
        /// </summary>
        public ICommand OpenChatCommand
        {
            get
            {
                return new RelayCommand(
                    () => OpenChat(),
                    () => ChatState == VisitorState.Chat, this, "ChatState");
            }
        }

        public ICommand CopyCurrentPageCommand
        {
            get
            {
                return new RelayCommand(() => Clipboard.SetText(CurrentUrl));
            }
        }

        public ICommand CopyReferrerCommand
        {
            get
            {
                return new RelayCommand(() => Clipboard.SetText(Referrer));
            }
        }

        /// <summary>
        /// Both invitation commands share the CanSendInvitation rule. The personal variant sends
        /// only when the dialog closes with a true result.
        /// </summary>
        public ICommand SendInvitationCommand
        {
            get
            {
                return new RelayCommand(
                    () => SendInvitation(ActualWelcome),
                    () => CanSendInvitation, this, "CanSendInvitation");
            }
        }

        public ICommand SendPersonalInvitationCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    var i = new InvitationDialog();
                    if (i.ShowDialog() == true)
                        SendInvitation(i.Message);
                }, () => CanSendInvitation, this, "CanSendInvitation");
            }
        }

        /// <summary>
        /// Cobrowsing can be opened in any state except Offline, unlike OpenChatCommand, which
        /// needs Chat.
        /// </summary>
        public ICommand OpenCobrowseCommand
        {
            get
            {
                return new RelayCommand(
                    () => OpenChat(cobrowse: true),
                    () => ChatState != VisitorState.Offline, this, "ChatState");
            }
        }

        public ICommand BanUserCommand
        {
            get
            {
                return new RelayCommand(() => App.Ban.ShowBanDialog(this));
            }
        }

        public ICommand ChatHistoryCommand
        {
            get
            {
                return new RelayCommand(() => Utils.OpenLink(GetString.Get("txt_website") + "/my/statistics/history"));
            }
        }
        #endregion

        #region Actions

        /// <summary>
        /// Clears the active flag and stops the operation timer before refreshing availability, so
        /// the button reappears. It then marks the newest pending (Request) VisualRedirect as
        /// failed.
        /// </summary>
        public void RedirectionFailed()
        {
            IsRedirectionActive = false;
            RedirectOperation.Stop();
            NotifyOfRedirectionAvailabilityChange();

            CurrentRedirection = null;

            var redirection = MessageHistory.OfType<VisualRedirect>().Reverse().FirstOrDefault(c => c.Status == RedirectStatus.Request);
            if (redirection != null)
                redirection.Status = RedirectStatus.Fail;
        }

        public void RedirectSuccessful(Redirect message)
        {
            IsRedirectionActive = false;
            RedirectOperation.Stop();
            NotifyOfRedirectionAvailabilityChange();

            if (CurrentRedirection != null)
            {
                CurrentRedirection.Status = RedirectStatus.Ok;
                SendSupervisingNotification(CurrentRedirection);
            }
            // Each property is blocked for 5 s before it is assigned, so both the new owner and
            // the Busy state are protected. The target login is lowercased to match how operator
            // names are compared elsewhere.
            BlockProperty("CurrentOperator", 5);
            if (CurrentRedirection != null)
                CurrentOperator = CurrentRedirection.ToOperator.ToLowerInvariant();
            BlockProperty("ChatState", 5);
            ChatState = VisitorState.Busy;

            CurrentRedirection = null;

            if (Chat != null)
                Chat.ChatState.OnMessageSent();
            // Searches from the newest entry backwards, so with several past requests only the
            // latest pending one is marked Ok.
            var redirection = MessageHistory.OfType<VisualRedirect>().Reverse().FirstOrDefault(c => c.Status == RedirectStatus.Request);
            if (redirection != null)
                redirection.Status = RedirectStatus.Ok;
        }

        #endregion

        #region from WorkerRegchat

        /// <summary>
        /// Builds an outgoing Request to the named operator and sends it to the provider, then
        /// starts local tracking through PushRedirect.
        /// </summary>
        public void Redirect(string operatorLogin, string message)
        {
            App.Interceptor.Invoke("XMPPLayer.Redirect");

            var notification = new Redirect
            {
                Visitor = this,
                ToOperator = operatorLogin,
                FromOperator = App.Connection.UserLogin,
                Message = message,
                To = Jid.ToString(),
                From = App.Connection.UserID,
                TimeStamp = DateTime.Now,
                Status = RedirectStatus.Request,
            };

            App.Provider.Notify(notification);

            PushRedirect(notification);
        }

        /// <summary>
        /// Does nothing unless an incoming redirection is waiting in Notify status and Jid is set.
        /// The sequence is: take ownership locally, send an Ok reply that carries the original
        /// token, clear the pending redirection, reload history, and mark the visual entry Ok.
        /// </summary>
        public void AcceptRedirect()
        {
            var redirection = CurrentRedirection;
            if (redirection == null)
                return;

            if (redirection.Status != RedirectStatus.Notify)
                return;

            if (Jid == null)
            {
                Log.Error("Visitor", "Current visitor doesn't have jid: cannot accept redirect");
                return;
            }

            // A failure while taking ownership locally is logged, and the Ok reply is still sent
            // afterwards.
            try
            {
                BlockProperty("CurrentOperator", 5);
                CurrentOperator = App.Connection.UserName.ToLower();
                BlockProperty("ChatState", 5);
                ChatState = VisitorState.Chat;
                IsRedirectionActive = false;
                if (RedirectOperation != null)
                    RedirectOperation.Stop();
                NotifyOfRedirectionAvailabilityChange();
            }
            catch (Exception e)
            {
                Log.Critical(e, "Visitor", "Error while accepting incoming redirection");
            }

            // The reply reuses the stored sender, target, message and token, and takes the next
            // order index from MessageIndex.
            var notification = new Redirect
            {
                To = Jid.ToString(),
                FromOperator = redirection.FromOperator,
                ToOperator = redirection.ToOperator,
                Message = redirection.Message,
                Token = redirection.Token,
                Status = RedirectStatus.Ok,
                TimeStamp = DateTime.Now,
                OrderIndex = MessageIndex = MessageIndex + 1,
            };

            App.Provider.Notify(notification);

            CurrentRedirection = null;

            UpdateMessages();

            // Searches from the oldest entry, so the first VisualRedirect still in Notify status
            // is marked Ok.
            var history = MessageHistory.OfType<VisualRedirect>().FirstOrDefault(c => c.Status == RedirectStatus.Notify);
            if (history != null)
                history.Status = RedirectStatus.Ok;
        }

        /// <summary>
        /// Acts only when an incoming redirection is pending in Notify status and a notification
        /// was given. It drops the redirection, stops tracking, closes the chat, and marks the
        /// visual entry as failed.
        /// </summary>
        public void RejectRedirect(Redirect notification)
        {
            if (CurrentRedirection == null || CurrentRedirection.Status != RedirectStatus.Notify || notification == null)
                return;

            CurrentRedirection = null;
            IsRedirectionActive = false;
            RedirectOperation.Stop();

            App.Router.CloseChat(this);

            var history = MessageHistory.OfType<VisualRedirect>().FirstOrDefault(c => c.Status == RedirectStatus.Notify);
            if (history != null)
                history.Status = RedirectStatus.Fail;
        }

        /// <summary>
        /// Routes a redirect by status. An outgoing Request gets a visual entry. A Notify is shown,
        /// flashed and accepted at once. An incoming Ok completes our own request. An incoming Fail
        /// rejects a pending incoming redirection, or otherwise fails our outgoing one.
        /// </summary>
        public void HandleRedirect(Redirect notification)
        {
            if (notification == null)
                return;

            switch (notification.Status)
            {
                case RedirectStatus.Request:
                    if (!notification.IsIncoming)
                        AddMessageHistory(new VisualRedirect(notification));
                    break;

                case RedirectStatus.Notify:
                    CurrentRedirection = notification;
                    AddMessageHistory(new VisualRedirect(notification));
                    App.Router.FlashTray(notification);
                    App.Router.SetChatStatusToChat(notification);
                    AcceptRedirect();
                    break;

                case RedirectStatus.Ok:
                    if (notification.IsIncoming)
                        RedirectSuccessful(notification);
                    break;

                case RedirectStatus.Fail:
                    if (notification.IsIncoming && CurrentRedirection != null)
                    {
                        if (CurrentRedirection.Status == RedirectStatus.Notify)
                            RejectRedirect(notification);
                        else
                            RedirectionFailed();
                    }
                    break;
            }
        }
        #endregion

        public DynamicLog DynamicLog
        {
            get { return _log; }
        }

        /// <summary>
        /// Delegates to the UI layer. The returned chat is whatever App.UI.OpenChat returns for
        /// this visitor.
        /// </summary>
        public Chat OpenChat(bool activate = true, bool cobrowse = false)
        {
            return App.UI.OpenChat(this, activate: activate, cobrowse: cobrowse);
        }

        /// <summary>
        /// A progress container goes into the history first, and upload progress updates it. On
        /// completion the container is removed. Success sends a FileTransfer whose message text is
        /// the link and which remembers the local path; failure adds a centred grey error line in
        /// place of the progress.
        /// </summary>
        public void SendFile(string filepath)
        {
            string filename = Path.GetFileName(filepath);

            var prog = FileUploadProgressControl.Create(filename);

            NotificationContainer container = AddMessageContainer(prog, headerVisible: true);
            App.Miscalenious.SendFile(filepath,
                (sent, all) => prog.SetProgress(sent, all),
                (ok, link) =>
                {
                    container.Remove();
                    if (ok)
                        SendMessage<FileTransfer>(link, true, false, notification =>
                        {
                            notification.Link = new Uri(link, UriKind.RelativeOrAbsolute);
                            notification.Filename = filename;
                            notification.MarkAsLocalFile(filepath);
                        });
                    else
                        AddMessageContainer(new TextBlock { Text = GetString.Get("txt_file_transfer_error"), TextAlignment = TextAlignment.Center, Foreground = Brushes.DarkGray}, true);
                });
        }


        /// <summary>
        /// The 15 s block protects the new name while the server learns of it through
        /// NotifyServerAboutNewCustomName.
        /// </summary>
        public void Rename(string newName)
        {
            CustomName = newName;
            BlockProperty("CustomName", 15);
            InvokePropertyChanged("DisplayName");
            NotifyServerAboutNewCustomName();
        }

        /// <summary>
        /// The rename is sent as a TextMessage with content type "rename" and the new name as its
        /// text. It is not added to the history and not mirrored to co-operators.
        /// </summary>
        private void NotifyServerAboutNewCustomName()
        {
            var notification = PrepareMessage<TextMessage>(CustomName);
            notification.ContentType = "rename";
            App.Provider.Notify(notification);
        }

        public ICommand RenameCommand
        {
            get
            {
                return new RelayCommand<string>(Rename);
            }
        }

        /// <summary>
        /// Ownership is an exact, case-sensitive comparison with the last used login, unlike the
        /// lowercased comparison in the ChatState getter.
        /// </summary>
        public bool IsMine { get { return CurrentOperator == App.Connection.LastUsedLogin; } }
        public bool WasMine { get { return PreviousOperator == App.Connection.LastUsedLogin; } }

        /// <summary>
        /// A FirstMessage only records its text. Desktop commands are processed and not stored. The
        /// listed chat types are mirrored to co-operators and added to the history, and file
        /// transfers also start loading. Any other type is dropped.
        /// </summary>
        public void ReceiveMessage(BaseNotification message)
        {
            if (message is FirstMessage)
                FirstMessage = ((FirstMessage)message).Message;

            if (message is DesktopCommandNotification)
            {
                ProcessDesktopCommand((DesktopCommandNotification)message);
            }
            else if (message is TextMessage || message is Invitation || message is Typing || message is FileTransfer || message is CorrectionMessage || message is Information)
            {
                App.Interceptor.Invoke("Visitor.AddToHistory");
                SendSupervisingNotification(message);
                AddMessageHistory(message);
                var file = message as FileTransfer;
                if (file != null)
                    file.Load();
            }
        }

        private void ProcessDesktopCommand(DesktopCommandNotification notification)
        {
            // The session's server time shift, or zero without a session, converts server
            // timestamps into local time for invitations rebuilt below.
            TimeSpan shift = App.Provider.CurrentSession != null ? App.Provider.CurrentSession.ServerTimeShift : TimeSpan.Zero;
            switch (notification.Type)
            {
                case DesktopCommandNotification.Types.GetInvitationHistory:
                case DesktopCommandNotification.Types.InvitationHistory:
                    {
                        // Both the requested history and pushed history carry a list. A null
                        // conversion ends the case without changes.
                        var nots = notification.ConvertTo<List<InvitationShowDto>>(new List<InvitationShowDto>());
                        if (nots == null)
                            break;
                        foreach (var item in nots)
                        {
                            var msgid = item.Id;
                            var accepted = MessageHistory.OfType<Invitation>().FirstOrDefault(c => c.MessageId == msgid);

                            // Invitations already in history (matched by MessageId) are left
                            // untouched, so replaying the same history adds no duplicates.
                            if (accepted == null)
                            {
                                accepted = new Invitation
                                {
                                    Id = Guid.Parse(item.Id),
                                    MessageId = item.Id,
                                    Message = item.Text,
                                    TimeStamp = new DateTime(1970, 1, 1).AddMilliseconds(item.Time) + shift - TimeSpan.FromSeconds(3),
                                    Accepted = item.Accepted
                                };
                                _messageManager.Add(accepted);
                            }
                        }
                        break;
                    }
                case DesktopCommandNotification.Types.InvitationShown:
                    {
                        var dto = notification.ConvertTo<InvitationShowDto>();
                        var accepted = MessageHistory.OfType<Invitation>().FirstOrDefault(c => c.MessageId == dto.Id);

                        if (accepted == null)
                        {
                            accepted = new Invitation
                            {
                                Id = Guid.Parse(dto.Id),
                                MessageId = dto.Id,
                                Message = dto.Text,
                                TimeStamp = new DateTime(1970, 1, 1).AddMilliseconds(dto.Time) + shift - TimeSpan.FromSeconds(3)
                            };
                            _messageManager.Add(accepted);
                        }
                        // Showing an invitation on the page counts as Received whether or not it
                        // was already in history. This restarts the pending state that
                        // CanSendInvitation checks.
                        InviteState = InviteState.Received;
                        break;
                    }

                // The invitation is found by the MessageId in the command's Value. The state moves
                // to Accepted even when no matching invitation is loaded.
                case DesktopCommandNotification.Types.InvitationAccepted:
                    Invitation accept = MessageHistory.OfType<Invitation>().FirstOrDefault(c => c.MessageId == notification.Value);
                    if (accept != null)
                        accept.Accepted = true;
                    InviteState = InviteState.Accepted;
                    break;

                case DesktopCommandNotification.Types.InvitationDeclined:
                    Invitation reject = MessageHistory.OfType<Invitation>().FirstOrDefault(c => c.MessageId == notification.Value);

                    if (reject != null)
                        reject.Accepted = false;

                    InviteState = InviteState.Rejected;

                    break;
            }
        }

        /// <summary>
        /// The message is added to this operator's history and sent only through the supervising
        /// channel for this visitor's Id, never to the visitor.
        /// </summary>
        public void SendSupervisingMessage(string text)
        {
            var n = PrepareMessage<SupervisingMessage>(text);
            n.OperatorName = App.Connection.UserLogin;
            AddMessageHistory(n);
            App.Supervising[Id].SendSupervisingMessage(n);
        }

        /// <summary>
        /// Asks the server on a background task to hand this visitor to the current login. A result
        /// response counts as success: on the UI thread it takes ownership, blocks the operator for
        /// 10 s, logs a local line and tells all online operators. The callback receives the
        /// success flag on the UI thread.
        /// </summary>
        public void Seize(Action<bool> callback = null)
        {
            App.Miscalenious.Async(() =>
            {
                IQSeizeVisitor iq = new IQSeizeVisitor
                {
                    To = new JabberID(Jid.UserName, "xmpp.livechat.example", ""),
                    OldOperator = CurrentOperator
                };

                // Any reply that is not an IQResultResponse, including null, counts as failure. In
                // that case no ownership change happens and the callback receives false.
                var answer = App.Connection.Send(iq) as IQResultResponse;
                if (answer != null)
                    App.Miscalenious.DoOnUIThreadAsync(() =>
                    {
                        CurrentOperator = App.Connection.LastUsedLogin;
                        BlockProperty("CurrentOperator", 10);
                        PushInformation(string.Format(GetString.Get("txt_seize_visitor_transfered"), App.Connection.LastUsedLogin));

                        // notify online operators
                        PushVisitorInformationOperatorCommand.Create(Id,
                            string.Format(GetString.Get("txt_seize_visitor_transfered2"), App.Connection.LastUsedLogin))
                            .SendToAllOnlineOperators(true);
                    });
                if (callback != null)
                    App.Miscalenious.DoOnUIThreadAsync(() => callback(answer != null));

            }, name: "Seize visitor");
        }


        public static void Initialize() {}


        /// <summary>
        /// Delegates to the base comparison for ordering in the visitor list.
        /// </summary>
        public int CompareTo(Visitor other)
        {
            return base.CompareTo(other);
        }

        public event EventHandler VisitorIfOfflineThoughServerDoesntKnowThat;

        /// <summary>
        /// Raises the event synchronously on the caller's thread, for listeners such as cobrowsing
        /// that must react to a local offline detection.
        /// </summary>
        public void TellCobrowseThatVisitorIsOffline()
        {
            if(VisitorIfOfflineThoughServerDoesntKnowThat != null)
                VisitorIfOfflineThoughServerDoesntKnowThat(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends two confirmed desktop commands in order: Subscribe, then a request for invitation
        /// history. The reply to the second is handled by ProcessDesktopCommand.
        /// </summary>
        public void ChatOpened()
        {
            var subscribeNotification = PrepareMessage<DesktopCommandNotification>();
            subscribeNotification.Type = DesktopCommandNotification.Types.Subscribe;
            App.Provider.Notify(subscribeNotification, true);

            subscribeNotification = PrepareMessage<DesktopCommandNotification>();
            subscribeNotification.Type = DesktopCommandNotification.Types.GetInvitationHistory;
            App.Provider.Notify(subscribeNotification, true);
        }

        /// <summary>
        /// Sends an Unsubscribe without asking for confirmation.
        /// </summary>
        public void ChatClosed()
        {
            var unsubscribeNotification = PrepareMessage<DesktopCommandNotification>();
            unsubscribeNotification.Type = DesktopCommandNotification.Types.Unsubscribe;
            App.Provider.Notify(unsubscribeNotification);
        }

        /// <summary>
        /// A visitor may be removed unless a chat is open and the visitor is offline. For example,
        /// an offline visitor with an open chat window is kept so the conversation stays available.
        /// </summary>
        public bool CanBeRemoved
        {
            get { return !HasOpenedChat || ChatState != VisitorState.Offline; }
        }

        public bool HasOpenedChat { get; set; }
    }
}
