/*
 * Keeps the bindable state of one tab in the client's tab strip: header text, icon, colours, font
 * weight, highlight, visibility and selection, plus close, rename and link commands. Its Type
 * decides the behaviour. Chat tabs wrap a ChatViewControl and restyle themselves when the visitor
 * or the chat state changes. VisitorList tabs show the router's online count, and
 * OfflineVisitorList tabs show a cached count and follow settings and feature flags. The
 * constructor sets neutral defaults, then Initialize wires listeners and computes the first state.
 * Selecting a tab updates the app-wide current visitor and active view and marks messages read.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DesktopClient.Classes;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Properties;

namespace DesktopClient.View
{
    public sealed class TabItemContainer : System.ComponentModel.INotifyPropertyChanged, ITabItemBindings
    {
        /// <summary>
        /// Shared icons, loaded once for all instances from application-relative resource paths and
        /// assigned to Icon by the constructor and by ChatStateChanged.
        /// </summary>
        public static readonly ImageSource _iconVisitor = new BitmapImage(new Uri("/Media/Images/Customer.png", UriKind.RelativeOrAbsolute));
        public static readonly ImageSource _iconRedVisitor = new BitmapImage(new Uri("/Media/Images/icon_reduser.png", UriKind.RelativeOrAbsolute));
        public static readonly ImageSource _iconPhone = new BitmapImage(new Uri("/Media/Images/phone.png", UriKind.RelativeOrAbsolute));
        public static readonly ImageSource _iconVisitorList = new BitmapImage(new Uri("/Media/Images/List.png", UriKind.RelativeOrAbsolute));
        public static readonly ImageSource _iconOfflineVisitorList = new BitmapImage(new Uri("/Media/Images/OfflineList.png", UriKind.RelativeOrAbsolute));

        /// <summary>
        /// Created in the constructor; it is only written into the log by Initialize, to tell
        /// instances apart.
        /// </summary>
        private readonly Guid Id;
        /// <summary>
        /// Set by Initialize only when the chat has a visitor; it stays null otherwise and is
        /// passed to ChatSwitchTime.Start on selection.
        /// </summary>
        private string VisitorId;

        /// <summary>
        /// The setter compares by reference, so reassigning the same shared Brushes instance raises
        /// no event, but a new brush of the same colour does.
        /// </summary>
        Brush _brush = new SolidColorBrush(Colors.Transparent);
        public Brush Brush
        {
            get { return _brush; }
            set
            {
                // This check is mandatory because frequent GUI updates cause unnecessary stutter
                if (_brush == value)
                    return;
                _brush = value;
                this.NotifyPropertyChanged("Brush");
            }
        }

        /// <summary>
        /// Copies nothing and raises the event synchronously; with no subscribers it does nothing.
        /// </summary>
        void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool IsSelected
        {
            get { return _isSelected; }
            // Order matters: early exits, store, update global chat state, notify, mark read, then
            // set ActiveView, so listeners of ActiveView see a tab that is already marked
            // selected.
            set
            {
                if (_isSelected == value)
                    return;

                // Do not change tabs while we have 1 click view reversal. This causes ArgumentOutOfRangeException.
                if (DesktopClient.Model.App.IsThemeChangeInProgress)
                    return;

                _isSelected = value;

                if (_isSelected)
                {
                    // The cast on the next lines relies on Initialize having put a ChatViewControl
                    // into Content for every Chat tab.
                    if (Type == Types.Chat)
                    {
                        Log.Information("ChatViewControl", "Started loading " + Type, "");
                        Log.Information("ChatViewControl", "Visitor tab was changed to " + Chat.Visitor, "");
                        DesktopClient.Model.App.Visitors.Current = Chat.Visitor;
                        DesktopClient.Model.App.Visitors.CurrentControl = (DesktopClient.Views.Controls.ChatTab.ChatViewControl)Content;
                        DesktopClient.Model.App.Chat.AddChatToHistory(Chat);
                        DesktopClient.Model.App.BusinessLog.ChatSwitchTime.Start(VisitorId);
                    }
                    else
                    {
                        // Selecting a list tab clears the current visitor so that no chat stays
                        // current behind a list view.
                        DesktopClient.Model.App.Visitors.Current = null;
                        DesktopClient.Model.App.Visitors.CurrentControl = null;
                    }
                }

                this.NotifyPropertyChanged("IsSelected");
                // Deselection skips this, so only the tab being shown consumes unread messages.
                if (value == true)
                    MarkMessageAsRead();

                if (_isSelected)
                    DesktopClient.Model.App.UI.ActiveView = this;
            }
        }
        bool _isSelected;

        public Visibility Visibility
        {
            get { return _visibility; }
            set
            {
                if (_visibility == value)
                    return;
                _visibility = value;
                NotifyPropertyChanged("Visibility");
            }
        }
        /// <summary>
        /// Starts hidden; Initialize makes Chat and VisitorList tabs visible, while
        /// OfflineVisitorList visibility comes from UpdateVisibility.
        /// </summary>
        Visibility _visibility = Visibility.Collapsed;

        public AutoVm<ImageSource> Icon { get; private set; }
        /// <summary>
        /// Backing fields for the lazily created commands below; after the first get the same
        /// command instance is reused.
        /// </summary>
        public ICommand _closeAllTabs;
        public ICommand _closeAllOffline;

        public ICommand CloseAllTabs
        {
            get { return _closeAllTabs ?? (_closeAllTabs = new RelayCommand(delegate { DesktopClient.Model.App.UI.CloseAllTabs(); })); }
        }

        public ICommand CloseAllOffline
        {
            get { return _closeAllOffline ?? (_closeAllOffline = new RelayCommand(delegate { DesktopClient.Model.App.UI.CloseAllOfflineTabs(); })); }
        }

        /// <summary>
        /// A new command is built on every get; it can execute only for Chat tabs, so list tabs
        /// cannot be closed through it.
        /// </summary>
        public ICommand CloseCommand
        {
            get
            {
                return new RelayCommand(delegate { Close(); }, () => Type == Types.Chat);
            }
        }

        public ICommand RenameCommand
        {
            get
            {
                // The bound parameter becomes the new name; Rename ignores it when Content is not
                // a ChatViewControl.
                return new RelayCommand<string>(p => Rename(p));
            }
        }

        public ICommand LinkCommand
        {
            get
            {
                // Calls LinkClicked only when a handler is attached, so the command is harmless on
                // tabs without one.
                return new RelayCommand(delegate
                    {
                        if (LinkClicked != null)
                            LinkClicked();
                    });
            }
        }

        public AutoVm<Brush> FontColor { get; private set; }
        public AutoVm<Visibility> PhoneVisible { get; private set; }
        public AutoVm<Brush> Background { get; private set; }
        public AutoVm<FontWeight> FontWeight { get; private set; }
        public AutoVm<bool> Highlighted { get; private set; }
        public Chat Chat { get; set; }
        public AutoVm<string> Header { get; private set; }
        public AutoVm<string> Link { get; private set; }
        public Types Type { get; set; }
        public UIElement Content { get; private set; }

        public bool HeaderIcon
        {
            // Derived from Type without a notification, so a later change of Type is not pushed to
            // bindings.
            get { return Type == Types.Chat; }
        }

        public Action LinkClicked;

        public enum Types
        {
            VisitorList,
            Chat,
            OfflineVisitorList,
        }

        /// <summary>
        /// Runs the basic constructor first, so Content, Type and all AutoVm values exist before
        /// Initialize uses them.
        /// </summary>
        public TabItemContainer(FrameworkElement element, Chat chat, Types type, string header)
            : this(element, type)
        {
            Initialize(chat, header);
        }

        /// <summary>
        /// Sets defaults only; no listeners are wired and the header stays empty until Initialize
        /// runs.
        /// </summary>
        public TabItemContainer(FrameworkElement element, Types type)
        {
            Id = Guid.NewGuid();
            Type = type;
            Content = element;
            FontColor = AutoVm<Brush>.Create(Brushes.Black, null);
            Background = AutoVm<Brush>.Create(Brushes.Transparent, null);
            FontWeight = AutoVm<FontWeight>.Create(System.Windows.FontWeights.Normal, null);
            Highlighted = AutoVm<bool>.Create(false, null);
            Header = AutoVm<string>.Create("", null);
            Link = AutoVm<string>.Create("", null);
            PhoneVisible = AutoVm<Visibility>.Create(Visibility.Collapsed, null);
            // Chat tabs keep the plain visitor icon; ChatStateChanged replaces it once the chat
            // state is known.
            var icon = _iconVisitor;
            if (type == Types.VisitorList)
                icon = _iconVisitorList;
            else if (type == Types.OfflineVisitorList)
                icon = _iconOfflineVisitorList;
            Icon = AutoVm<ImageSource>.Create(icon, null);
        }

        private void UpdateOfflineHeader()
        {
            // With, say, 3 entries in the cached list view the header becomes the localized
            // offline label followed by " (3)".
            var count = DesktopClient.Model.App.Visitors.LocalCache.List.View.Count;
            var text = string.Format("{0} ({1})", GetString.Get("txt_OfflineVisitors"), count);
            Header.Value = text;
        }

        private void UpdateVisibility(string propertyName = null)
        {
            // A null name means a full refresh; from feature changes only IsEnabled matters. The
            // tab is visible only when the feature is enabled and the separate-tab setting is on.
            if (propertyName == "IsEnabled" || propertyName == null) // Nothing selected, update all
                Visibility = DesktopClient.Model.App.Features.General.IsEnabled && DesktopClient.Model.App.Settings.OfflineUsersOnSeparateTab ? Visibility.Visible : Visibility.Collapsed;
        }

        static void _log(string message)
        {
            Log.Information("TabItemContainer", message, "");
        }

        /// <summary>
        /// May be called again on an existing tab; Chat tabs need a non-null chat, and Content may
        /// be replaced here.
        /// </summary>
        public void Initialize(Chat chat, string header)
        {
            _log("TabItemContainer.Initialize(): " + chat + ", Id=" + Id);

            // Assign visitor
            if (Type == Types.Chat)
            {
                if (chat.Visitor != null)
                    VisitorId = chat.Visitor.Id;

                // Check if we have ChatViewControl in Content (may be empty)
                var chatContent = Content as DesktopClient.Views.Controls.ChatTab.ChatViewControl;
                // Creating the control here guarantees the later casts in IsSelected and Close
                // find a ChatViewControl.
                if (chatContent == null)
                {
                    Log.Information("TabItemContainer", "ChatViewControl Content is empty. Content=" + (Content == null ? "null" : Content.ToString()), "");
                    Content = new DesktopClient.Views.Controls.ChatTab.ChatViewControl();
                    chatContent = (DesktopClient.Views.Controls.ChatTab.ChatViewControl)Content;
                }

                _log("Initializing ChatViewControl");
                chatContent.Initialize(chat);
            }

            Header.Value = header;
            Chat = chat;
            // Resets selection; if it is already false the setter returns at once and nothing is
            // notified.
            IsSelected = false;

            if (Type == Types.Chat || Type == Types.VisitorList)
                Visibility = Visibility.Visible;

            if (Type == Types.VisitorList)
            {
                FontWeight.Value = System.Windows.FontWeights.Bold;
                // The weak listener lets the long-lived Router hold this tab without keeping it
                // alive; the lambda receives the tab as i and dispatches to its handler.
                var listener = new PropertyChangedWeakListener<TabItemContainer>(this, DesktopClient.Model.App.Router);
                listener.OnEventAction = (i, s, e) => i.RouterPropertyChanged(s, e);
                DesktopClient.Model.App.Router.PropertyChanged += listener.OnEvent;
                // Events only report later changes, so the header is filled in once now.
                OnlineCountChanged();
            }
            else if (Type == Types.Chat)
            {
                var visitorListener = new PropertyChangedWeakListener<TabItemContainer>(this, Chat.Visitor);
                visitorListener.OnEventAction = (i, s, e) => i.VisitorPropertyChanged(s, e);
                Chat.Visitor.PropertyChanged += visitorListener.OnEvent;
                // Applies the current visitor colour immediately, before any change event arrives.
                VisitorStateChanged();

                var chatStateListener = new PropertyChangedWeakListener<TabItemContainer>(this, Chat.ChatState);
                chatStateListener.OnEventAction = (i, s, e) => i.ChatStatePropertyChanged(s, e);
                Chat.ChatState.PropertyChanged += chatStateListener.OnEvent;
                // Same reasoning for the chat-state style: icon, weight, brush and highlight start
                // correct.
                ChatStateChanged();
            }
            else if (Type == Types.OfflineVisitorList)
            {
                // Weakly register for update handling
                var settingsListener = new WeakEventListener<TabItemContainer, Settings, EventArgs>(this, DesktopClient.Model.App.Settings);
                // Any settings save recomputes visibility fully, since the separate-tab option may
                // have changed.
                DesktopClient.Model.App.Settings.Saving += settingsListener.OnEvent;
                settingsListener.OnEventAction = (i, s, e) => i.UpdateVisibility(null);

                var featuresListener = new PropertyChangedWeakListener<TabItemContainer>(this, DesktopClient.Model.App.Features.General);
                DesktopClient.Model.App.Features.General.PropertyChanged += featuresListener.OnEvent;
                featuresListener.OnEventAction = (i, s, e) => i.UpdateVisibility(e.PropertyName);

                // This handler is attached directly and refreshes the header on any property
                // change of the cached list.
                DesktopClient.Model.App.Visitors.LocalCache.List.PropertyChanged += (param0, param1) => { UpdateOfflineHeader(); };
                UpdateOfflineHeader();
                UpdateVisibility();
            }
        }


        //######################################################################################################
        void RouterPropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Router raises many property changes; only OnlineCount affects this header.
            if (e.PropertyName != "OnlineCount")
                return;
            OnlineCountChanged();
        }

        void VisitorPropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The visitor's ChatState drives the font colour; DisplayName drives the header; other
            // properties are ignored.
            if (e.PropertyName == "ChatState")
            {
                VisitorStateChanged();
                return;
            }
            if (e.PropertyName != "DisplayName")
                return;
            UpdateHeader();
        }

        private void UpdateHeader()
        {
            Header.Value = Chat.Visitor.DisplayName;
        }

        void ChatStatePropertyChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only CurrentChatState changes restyle the tab.
            if (e.PropertyName != "CurrentChatState")
                return;
            ChatStateChanged();
        }

        public void OpenCobrowse()
        {
            // A no-op for list tabs, whose Content is not a ChatViewControl.
            var chatContent = Content as DesktopClient.Views.Controls.ChatTab.ChatViewControl;
            if (chatContent == null)
                return;
            chatContent.OpenCobrowse();
        }

        private void Rename(string newName)
        {
            var chatContent = Content as DesktopClient.Views.Controls.ChatTab.ChatViewControl;
            if (chatContent == null)
                return;
            chatContent.Visitor.Rename(newName);
        }
        internal void Close()
        {
            // The router closes the chat first; disposal of the view and clearing Content are
            // queued to the UI thread.
            if (Type == Types.Chat)
            { 
                DesktopClient.Model.App.Router.CloseChat(Chat);
                DesktopClient.Model.App.Miscalenious.DoOnUIThreadAsync(() =>
                {
                    // A direct cast: null Content passes and is skipped by the check below, but
                    // other content types would throw.
                    var chatContent = (DesktopClient.Views.Controls.ChatTab.ChatViewControl)Content;
                    if (chatContent != null)
                        chatContent.Close();
                    Content = null;
                });
            }
        }

        //######################################################################################################
        void OnlineCountChanged()
        {
            // Rebuilt from scratch each time, e.g. an online count of 5 yields the localized
            // visitors label followed by " (5)".
            Header.Value = string.Format("{0} ({1})", GetString.Get("txt_Visitors_TabHeader"), DesktopClient.Model.App.Router.OnlineCount);
        }

        //######################################################################################################
        void ChatStateChanged()
        {
            // Unread: bold, orange, red icon, highlighted; Call: green brush and phone icon;
            // Unanswered: bold red icon without highlight; NotMine, New and Normal: plain. Any
            // other state keeps the previous style.
            switch (Chat.ChatState.CurrentChatState)
            {
                case ChatStates.Unread:
                    FontWeight.Value = System.Windows.FontWeights.Bold;
                    Brush = Brushes.Orange;
                    Icon.Value = _iconRedVisitor;
                    Highlighted.Value = true;
                    break;
                case ChatStates.Call:
                    FontWeight.Value = System.Windows.FontWeights.Normal;
                    Brush = Brushes.LimeGreen;
                    Icon.Value = _iconPhone;
                    Highlighted.Value = true;
                    break;
                case ChatStates.Unanswered:
                    FontWeight.Value = System.Windows.FontWeights.Bold;
                    Brush = Brushes.Transparent;
                    Icon.Value = _iconRedVisitor;
                    Highlighted.Value = false;
                    break;
                case ChatStates.NotMine:
                    FontWeight.Value = System.Windows.FontWeights.Normal;
                    Brush = Brushes.Transparent;
                    Icon.Value = _iconVisitor;
                    Highlighted.Value = false;
                    break;
                case ChatStates.New:
                case ChatStates.Normal:
                    FontWeight.Value = System.Windows.FontWeights.Normal;
                    Brush = Brushes.Transparent;
                    Icon.Value = _iconVisitor;
                    Highlighted.Value = false;
                    break;
            }

            // While the window is minimized, unread state persists even on the selected tab, so it
            // stays visible when the user returns.
            if (IsSelected == true && DesktopClient.Model.App.UI.IsMinimized == false)
                MarkMessageAsRead();
        }

        //######################################################################################################
        void VisitorStateChanged()
        {
            // Busy and Offline visitors are greyed out; unknown states fall back to black and are
            // logged.
            switch (Chat.Visitor.ChatState)
            {
                case VisitorState.Chat:
                case VisitorState.Browse:
                    FontColor.Value = Brushes.Black;
                    break;
                case VisitorState.Busy:
                case VisitorState.Offline:
                    FontColor.Value = Brushes.DimGray;
                    break;
                default:
                    FontColor.Value = Brushes.Black;
                    Log.Warning("TabControl", "Unknown visitor state", Chat.Visitor.ChatState.ToString());
                    break;
            }
        }

        //######################################################################################################
        void MarkMessageAsRead()
        {
            // List tabs have no chat, so this guard also keeps Chat from being dereferenced there.
            if (Type != Types.Chat)
                return;

            if (IsSelected == true)
                Chat.ChatState.OnMessageRead();
        }


    }
}
