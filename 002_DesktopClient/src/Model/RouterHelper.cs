using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows.Data;
using DesktopClient.Network;
using DesktopClient.ViewModel.Visitors;

namespace DesktopClient.Model
{
    /// <summary>
    /// Joins the network layer to the model. Every notification raised by App.Provider.Notified
    /// goes to its visitor (messages, redirects, cobrowse data) or to the operators' channel
    /// (supervising data, operator commands). Every VisitorListRequestInterval seconds it asks for
    /// the visitor list diff and applies it to the live visitor list the views bind. It also
    /// keeps the open chats.
    /// </summary>
    public class RouterHelper : INotifyPropertyChanged
    {
        /// <summary>
        /// Last data the server sent for each visitor of the live list; what the offline cache
        /// keeps when the visitor leaves.
        /// </summary>
        private readonly Dictionary<string, WebVisitor> _visitorData = new Dictionary<string, WebVisitor>();
        private readonly object _syncRoot = new object();
        private Timer _visitorListTimer;
        private string _revision = "0";
        private VisitorTemplates _visitorListMode;
        private int _onlineCount;
        private int _unreadChatsCount;
        private bool _repeatingSound;

        public RouterHelper()
        {
            VisitorList = new VisitorsCollection();
            OpenChats = new ObservableCollection<Chat>();

            ChatHeader = new VisitorHeader { ChatState = VisitorState.Chat, IsRowsVisible = true };
            BusyHeader = new VisitorHeader { ChatState = VisitorState.Busy, IsRowsVisible = true };
            BrowseHeader = new VisitorHeader { ChatState = VisitorState.Browse, IsRowsVisible = true };
            OfflineHeader = new VisitorHeader { ChatState = VisitorState.Offline, IsRowsVisible = true };
            foreach (var header in new[] { ChatHeader, BusyHeader, BrowseHeader, OfflineHeader })
                VisitorList.Add(header);
        }

        /// <summary>
        /// The live list: the four group headers and the visitors on the site, plus those who left
        /// while their chat is open.
        /// </summary>
        public VisitorsCollection VisitorList { get; private set; }

        /// <summary>
        /// The view over VisitorList that the visitor list control sorts and filters.
        /// </summary>
        public ListCollectionView VisitorListSource { get; set; }

        public ObservableCollection<Chat> OpenChats { get; private set; }

        public VisitorHeader ChatHeader { get; private set; }
        public VisitorHeader BusyHeader { get; private set; }
        public VisitorHeader BrowseHeader { get; private set; }
        public VisitorHeader OfflineHeader { get; private set; }

        /// <summary>
        /// Template of the visitor list rows; kept in Settings.VisitorListMode.
        /// </summary>
        public VisitorTemplates VisitorListMode
        {
            get { return _visitorListMode; }
            set
            {
                App.Settings.VisitorListMode = value.ToString();
                if (value == _visitorListMode)
                    return;
                _visitorListMode = value;
                OnPropertyChanged("VisitorListMode");
            }
        }

        /// <summary>
        /// Visitors of the live list who are on the site.
        /// </summary>
        public int OnlineCount
        {
            get { return _onlineCount; }
            private set
            {
                if (value == _onlineCount)
                    return;
                _onlineCount = value;
                OnPropertyChanged("OnlineCount");
            }
        }

        /// <summary>
        /// Open chats with a message nobody has read yet.
        /// </summary>
        public int UnreadChatsCount
        {
            get { return _unreadChatsCount; }
            private set
            {
                if (value == _unreadChatsCount)
                    return;
                _unreadChatsCount = value;
                OnPropertyChanged("UnreadChatsCount");
            }
        }

        /// <summary>
        /// Starts routing notifications and asking for the visitor list; later calls do nothing.
        /// </summary>
        public void Initialize()
        {
            lock (_syncRoot)
            {
                if (_visitorListTimer != null)
                    return;
                _visitorListTimer = new Timer(_ => RequestVisitorList(), null, Timeout.Infinite, Timeout.Infinite);
            }

            App.Provider.Notified += OnNotified;
            RequestVisitorList();
        }

        /// <summary>
        /// The next request asks for the whole list.
        /// </summary>
        public void ResetVisitorListRevision()
        {
            lock (_syncRoot)
                _revision = "0";
        }

        public void RefreshVisitorList()
        {
            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                if (VisitorListSource != null)
                    VisitorListSource.Refresh();
            });
        }

        public void RefreshOfflineVisitorList()
        {
            App.Visitors.LocalCache.List.Refresh();
        }

        /// <summary>
        /// Empties the live list, e.g. before signing in with another account.
        /// </summary>
        public void ClearVisitors()
        {
            foreach (var visitor in VisitorList.OfType<Visitor>().ToList())
                VisitorList.Remove(visitor);
            _visitorData.Clear();
            App.Supervising.Clear();
            UpdateCounters();
        }

        #region Chats

        /// <summary>
        /// The visitor's open chat; a new one is opened (the server is told that this operator
        /// watches the visitor) when there is none.
        /// </summary>
        public Chat OpenChat(Visitor visitor)
        {
            visitor = App.Visitors.Register(visitor);
            var chat = OpenChats.FirstOrDefault(c => c.Visitor == visitor);
            if (chat != null)
                return chat;

            chat = new Chat(visitor);
            OpenChats.Add(chat);
            visitor.ChatOpened();
            return chat;
        }

        public void CloseChat(Visitor visitor)
        {
            if (visitor != null)
                CloseChat(visitor.Chat);
        }

        public void CloseChat(Chat chat)
        {
            if (chat == null || !OpenChats.Remove(chat))
                return;

            var visitor = chat.Visitor;
            if (visitor.Chat == chat)
            {
                visitor.Chat = null;
                visitor.HasOpenedChat = false;
            }
            visitor.ChatClosed();

            // A visitor kept only for its chat goes now.
            if (visitor.ChatState == VisitorState.Offline)
            {
                if (VisitorList.Contains(visitor))
                    RemoveVisitor(visitor);
                else
                    App.Visitors.Remove(visitor);
            }

            UpdateUnreadMessagesCounter();
        }

        /// <summary>
        /// A message came in the notification's chat: the chat is opened if it is not and marked
        /// unread unless the operator is looking at it.
        /// </summary>
        public void HandleChat(BaseNotification notification)
        {
            var visitor = notification.Visitor;
            if (visitor == null)
                return;

            var chat = visitor.Chat ?? App.UI.OpenChat(visitor, false, false);
            if (chat == null)
                return;

            chat.ChatState.OnMessageReceived();
            if (visitor == App.Visitors.Current && Utils.IsActive(App.UI.MainWindow))
                chat.ChatState.OnMessageRead();
            UpdateUnreadMessagesCounter();
        }

        /// <summary>
        /// The visitor of the notification is now chatting with this operator (a redirect to
        /// this operator): its chat is opened.
        /// </summary>
        public void SetChatStatusToChat(BaseNotification notification)
        {
            var visitor = notification.Visitor;
            if (visitor == null)
                return;

            visitor.ChatState = VisitorState.Chat;
            HandleChat(notification);
        }

        /// <summary>
        /// Draws the operator's attention to a notification: the window flashes when it is not
        /// active and the incoming sound plays as the sound settings say.
        /// </summary>
        public void FlashTray(BaseNotification notification)
        {
            var window = App.UI.MainWindow;
            var active = Utils.IsActive(window);
            if (!active)
                Utils.FlashWindow(window);

            if (App.Settings.SoundsEnabled && (!active || App.Settings.PlaySoundAlways))
                PlaySound(App.Settings.LongIncomingSound ? Sounds.IncomingMessageLong : Sounds.IncomingMessage);

            if (App.Settings.RepeatShortSound && !_repeatingSound)
            {
                _repeatingSound = true;
                Utils.SetTimeout(RepeatShortSound, SoundDuration.Get(Sounds.IncomingMessageLong));
            }
        }

        /// <summary>
        /// With RepeatShortSound the short incoming sound comes again, a long sound's length
        /// apart, while a chat stays unread; the sound settings apply to each repeat.
        /// </summary>
        private void RepeatShortSound()
        {
            _repeatingSound = App.Settings.RepeatShortSound && UnreadChatsCount > 0;
            if (!_repeatingSound)
                return;

            if (App.Settings.SoundsEnabled && !App.Settings.LongIncomingSound && (!Utils.IsActive(App.UI.MainWindow) || App.Settings.PlaySoundAlways))
                PlaySound(Sounds.IncomingMessage);
            Utils.SetTimeout(RepeatShortSound, SoundDuration.Get(Sounds.IncomingMessageLong));
        }

        public void UpdateUnreadMessagesCounter()
        {
            UnreadChatsCount = OpenChats.Count(c => c.ChatState.CurrentChatState == ChatStates.Unread);
        }

        #endregion

        #region Notifications

        private void OnNotified(object sender, EventArgs<BaseNotification> e)
        {
            var notification = e.Item;
            App.Miscalenious.DoOnUIThreadAsync(() => Route(notification));
        }

        private void Route(BaseNotification notification)
        {
            try
            {
                // Supervising data and commands come from other operators, never from visitors.
                if (!notification.IsIncoming && App.Supervising.IsSupervisingData(notification))
                {
                    App.Supervising.Push(notification);
                    return;
                }

                if (!notification.IsIncoming && App.Operators.IsCommand(notification))
                {
                    App.Operators.Execute(notification);
                    return;
                }

                var visitor = GetVisitor(notification);
                if (visitor == null)
                {
                    Log.Warning("RouterHelper", "Notification for no visitor: " + notification);
                    return;
                }
                notification.Visitor = visitor;

                var redirect = notification as Redirect;
                if (redirect != null)
                {
                    visitor.HandleRedirect(redirect);
                    return;
                }

                if (notification is Cobrowse)
                {
                    visitor.HandleCobrowse(notification);
                    return;
                }

                visitor.ReceiveMessage(notification);
                if (notification.IsIncoming && (notification is TextMessage || notification is FileTransfer))
                {
                    FlashTray(notification);
                    HandleChat(notification);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "RouterHelper", "Cannot route notification " + notification);
            }
        }

        /// <summary>
        /// The visitor a notification is about: its sender when it comes from a visitor, else its
        /// addressee or, for a copy of a message this client sent, that message's addressee.
        /// </summary>
        private static Visitor GetVisitor(BaseNotification notification)
        {
            string id = null;
            if (notification.IsIncoming)
                id = notification.From;
            else if (notification.To != null && notification.To.Contains("@visitor."))
                id = notification.To;
            else if (notification.MessageId != null)
                App.Connection.TryGetAddressantById(notification.MessageId, out id);

            if (string.IsNullOrEmpty(id))
                return null;

            // Visitors are known by their bare JID; a message may come from a full one.
            var visitor = App.Visitors.GetById(id);
            if (visitor == null)
                App.Visitors.GetByIdOrCreate(id.Split('/')[0], out visitor);
            return visitor;
        }

        #endregion

        #region Visitor list

        private void RequestVisitorList()
        {
            if (!App.Connection.IsConnected)
            {
                ScheduleVisitorList();
                return;
            }

            string revision;
            lock (_syncRoot)
                revision = _revision;
            App.Provider.GetVisitorList(revision, OnVisitorList, ScheduleVisitorList);
        }

        private void ScheduleVisitorList()
        {
            var session = App.Provider.CurrentSession;
            var seconds = session != null && session.VisitorListRequestInterval > 0 ? session.VisitorListRequestInterval : 3;
            _visitorListTimer.Change(TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// isFull is set when no reply came; then there is nothing to apply.
        /// </summary>
        private void OnVisitorList(List<string> ids, List<WebVisitor> visitors, DateTime updateTime, string revision, Action callback, bool isFull)
        {
            if (isFull)
            {
                callback();
                return;
            }

            // The layer reuses its list for the next reply.
            visitors = visitors.ToList();
            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                try
                {
                    ApplyVisitorList(ids, visitors);
                    lock (_syncRoot)
                        _revision = revision;
                }
                catch (Exception e)
                {
                    ExceptionManager.Error(e, "RouterHelper", "Cannot apply the visitor list");
                }
                finally
                {
                    callback();
                }
            });
        }

        /// <summary>
        /// Applies a diff: the visitors sent are created or updated, visitors missing from ids
        /// have left the site. Those who left are moved to the offline cache unless their chat is
        /// open.
        /// </summary>
        private void ApplyVisitorList(List<string> ids, List<WebVisitor> visitors)
        {
            var first = !App.Visitors.ReceivedVisitorList;
            foreach (var data in visitors)
            {
                var visitor = App.Visitors.GetById(data.Id);
                var cached = App.Visitors.LocalCache.List.Take(data.Id);
                var isNew = visitor == null && cached == null;
                if (visitor == null)
                    visitor = App.Visitors.Register(cached ?? new Visitor { Id = data.Id, Jid = data.Jid, CreatedBy = "RouterHelper" });

                _visitorData[visitor.Id] = data;
                VisitorHelper.Update(visitor, data);
                VisitorList.Add(visitor);

                if (isNew && !first && visitor.ChatState == VisitorState.Browse && App.Settings.SoundOnNewVisitor)
                    PlaySound(App.Settings.LongNewVisitorSound ? Sounds.NewVisitorLong : Sounds.NewVisitor);
            }

            var online = new HashSet<string>(ids);
            foreach (var visitor in VisitorList.OfType<Visitor>().ToList())
            {
                if (!online.Contains(visitor.Id) && visitor.ChatState != VisitorState.Offline && !visitor.IsBlocked("ChatState"))
                    visitor.ChatState = VisitorState.Offline;

                if (visitor.ChatState != VisitorState.Offline)
                    visitor.UpdateTimeOnSite();
                else if (visitor.CanBeRemoved)
                    RemoveVisitor(visitor);
            }

            UpdateCounters();
            App.Visitors.ReceivedVisitorList = true;
        }

        private void RemoveVisitor(Visitor visitor)
        {
            VisitorList.Remove(visitor);
            App.Supervising.RemoveHub(visitor.Id);
            App.Visitors.Remove(visitor);

            WebVisitor data;
            if (!_visitorData.TryGetValue(visitor.Id, out data))
                return;
            _visitorData.Remove(visitor.Id);
            App.Visitors.LocalCache.List.Add(visitor, data);
        }

        private void UpdateCounters()
        {
            var visitors = VisitorList.OfType<Visitor>().ToList();
            ChatHeader.Count = visitors.Count(c => c.ChatState == VisitorState.Chat);
            BusyHeader.Count = visitors.Count(c => c.ChatState == VisitorState.Busy);
            BrowseHeader.Count = visitors.Count(c => c.ChatState == VisitorState.Browse);
            OfflineHeader.Count = visitors.Count(c => c.ChatState == VisitorState.Offline);
            OnlineCount = visitors.Count - OfflineHeader.Count;
        }

        #endregion

        private static void PlaySound(Sounds sound)
        {
            try
            {
                new SoundPlayer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sound.GetDescription().TrimStart('\\'))).Play();
            }
            catch (Exception e)
            {
                Log.Warning(e, "RouterHelper", "Cannot play sound " + sound);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
