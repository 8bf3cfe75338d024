using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DesktopClient.Model;
using DesktopClient.Views.Dialogs;

namespace DesktopClient.View
{
    /// <summary>
    /// The tab list of TabLayout: the online and the offline visitor list come first, chat tabs
    /// follow (ChatCache inserts them at index 2). A chat tab goes away when its chat leaves
    /// App.Router.OpenChats.
    /// </summary>
    public class TabLayoutViewModel
    {
        private readonly TabLayout _view;

        public TabLayoutViewModel(TabLayout view)
        {
            _view = view;

            VisitorListView = new VisitorListView();
            var visitorTab = new TabItemContainer(VisitorListView, TabItemContainer.Types.VisitorList);
            visitorTab.Initialize(null, GetString.Get("txt_Visitors_TabHeader"));
            var offlineTab = new TabItemContainer(new OfflineVisitorListView(), TabItemContainer.Types.OfflineVisitorList);
            offlineTab.Initialize(null, GetString.Get("txt_OfflineVisitors"));
            Tabs = new ObservableCollection<TabItemContainer> { visitorTab, offlineTab };

            FilterCommand = new RelayCommand(App.Debug.OpenFilter);
            CodeCommand = new RelayCommand(QuickOpenVisitorWindow.Show, () => App.Features.OpenVisitorById.IsEnabled);
            RefreshCommand = new RelayCommand(() => App.Router.RefreshVisitorList());

            App.Router.OpenChats.CollectionChanged += OpenChatsChanged;
            _view.tabControl.SelectionChanged += (s, e) =>
            {
                // Selection changes of lists inside the tabs bubble up here too.
                if (e.OriginalSource == _view.tabControl && _view.tabControl.SelectedItem == visitorTab)
                    App.BusinessLog.VisitorListSwitchTime.Start();
            };
        }

        public ObservableCollection<TabItemContainer> Tabs { get; private set; }

        public VisitorListView VisitorListView { get; private set; }

        public ICommand FilterCommand { get; private set; }
        public ICommand CodeCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }

        private System.Collections.Generic.IEnumerable<TabItemContainer> ChatTabs
        {
            // The spare tab that ChatCache keeps ready has no chat yet and is skipped.
            get { return Tabs.Where(c => c.Type == TabItemContainer.Types.Chat && c.Chat != null).ToList(); }
        }

        public void OpenChat(Chat chat, bool activate, bool cobrowse)
        {
            var tab = ChatTabs.FirstOrDefault(c => c.Chat == chat);
            if (tab == null)
            {
                App.BusinessLog.ChatOpenTime.Start(chat.Visitor.Id);
                tab = ChatCache.GetContainer(chat, Tabs);
            }

            if (activate)
                Select(tab);
            if (cobrowse)
                tab.OpenCobrowse();
        }

        /// <summary>
        /// The tab's own IsSelected is set first: a tab header made just now binds IsSelected to
        /// it two-way and would otherwise take the old false back.
        /// </summary>
        private void Select(TabItemContainer tab)
        {
            tab.IsSelected = true;
            _view.tabControl.SelectedItem = tab;
        }

        private void OpenChatsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                foreach (var tab in ChatTabs.Where(c => !App.Router.OpenChats.Contains(c.Chat)))
                    RemoveTab(tab);
            });
        }

        /// <summary>
        /// Drops the tab; its Close disposes the chat view once, even when the tab's own close
        /// command started the closing. A selected tab hands the selection to the visitor list.
        /// </summary>
        private void RemoveTab(TabItemContainer tab)
        {
            if (_view.tabControl.SelectedItem == tab)
                Select(Tabs[0]);

            tab.Close();
            Tabs.Remove(tab);
        }

        public void CloseAllChatTabs()
        {
            foreach (var tab in ChatTabs)
                App.Router.CloseChat(tab.Chat);
        }

        public void CloseAllOfflineTabs()
        {
            foreach (var tab in ChatTabs.Where(c => c.Chat.Visitor.ChatState == VisitorState.Offline))
                App.Router.CloseChat(tab.Chat);
        }

        public void UpdateCurentChat()
        {
            App.Chat.UpdateCurrentChat();
        }

        /// <summary>
        /// Selects the next unread or unanswered chat after the current tab, wrapping around.
        /// </summary>
        public void GotoNextUnansweredChat()
        {
            var tabs = ChatTabs.ToList();
            var current = tabs.IndexOf(_view.tabControl.SelectedItem as TabItemContainer);
            var next = tabs.Skip(current + 1).Concat(tabs.Take(current + 1))
                           .FirstOrDefault(c => c != _view.tabControl.SelectedItem
                                                && (c.Chat.ChatState.CurrentChatState == ChatStates.Unread || c.Chat.ChatState.CurrentChatState == ChatStates.Unanswered));
            if (next == null)
            {
                App.Notifications.Add(GetString.Get("no_unanswered"), "default", System.TimeSpan.FromSeconds(3));
                return;
            }
            Select(next);
        }

        /// <summary>
        /// Goes back to the chat shown before, skipping chats whose tab is closed.
        /// </summary>
        public void GotoPreviousChat()
        {
            Chat chat;
            while ((chat = App.Chat.RetreiveChatFromHistory()) != null)
            {
                var tab = ChatTabs.FirstOrDefault(c => c.Chat == chat);
                if (tab == null) continue;
                Select(tab);
                return;
            }
        }

        /// <summary>
        /// Reopens the last chat from the history whose tab is closed.
        /// </summary>
        public void OpenClosedChat()
        {
            Chat chat;
            while ((chat = App.Chat.RetreiveChatFromHistory()) != null)
            {
                if (ChatTabs.Any(c => c.Chat == chat)) continue;
                chat.Visitor.OpenChat();
                return;
            }
        }

        public void ShowCallIcon(Visitor visitor)
        {
            var tab = ChatTabs.FirstOrDefault(c => c.Chat.Visitor == visitor);
            if (tab != null)
                tab.PhoneVisible.Value = Visibility.Visible;
        }
    }
}
