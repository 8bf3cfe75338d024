using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Views.Controls;
using DesktopClient.Views.Dialogs;
using RemoteDiagnostics;
using Forms = System.Windows.Forms;

namespace DesktopClient.View
{
    /// <summary>
    /// The operator's main window: main menu, information banner, notifications, the tabs, the
    /// operator list, the recent chats switcher, the cobrowse preview, and the tray icon that the
    /// close and minimize settings use.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static readonly DependencyProperty ShowInformationBannerProperty =
            DependencyProperty.Register("ShowInformationBanner", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        private Forms.NotifyIcon _trayIcon;
        private Forms.MenuItem _trayAlwaysShow;
        private bool _inTray;
        private bool _trayTipShown;
        private bool _cachePrepared;
        private NotificationWindowManager _notifications;

        /// <summary>
        /// Builds the window on the UI thread and signals App.UI.MainWindowInitialized; it is shown
        /// later by App.UI.ShowMainWindow.
        /// </summary>
        public static void Create()
        {
            if (App.UI.MainWindow != null) return;
            new MainWindow();
            App.UI.MainWindowInitialized.Set();
        }

        private MainWindow()
        {
            // Set first: chat views built while the tabs load read App.UI.MainWindow.
            App.UI.MainWindow = this;
            InitializeComponent();
            // Closing this window ends the application (ShutdownMode OnMainWindowClose).
            Application.Current.MainWindow = this;

            Title = App.WhiteLabel.Title;
            App.Browser.PreviewHolder = previewHolder;
            App.Chat.ChatPreloadHolder = chatPreloadHolder;

            App.UI.SubscribeOnHotKey(this);
            App.Hotkeys.ListenTo(this);
            App.Hotkeys.RegisterActionCallback(HotkeyAction.GotoVisitorById, p => QuickOpenVisitorWindow.Show(), () => App.Features.OpenVisitorById.IsEnabled);
            App.Hotkeys.RegisterActionCallback(HotkeyAction.CloseAllOfflineTabs, p => App.UI.CloseAllOfflineTabs());
            App.Hotkeys.RegisterActionCallback(HotkeyAction.OpenClosedTab, p => tabLayout.OpenClosedChat());
            App.Hotkeys.RegisterActionCallback(HotkeyAction.OpenUnreadChatsList, p => NextLastVisitorChat());

            _notifications = new NotificationWindowManager();
            _notifications.UserAction += (s, e) =>
            {
                var visitor = e.Object as Visitor;
                App.UI.ShowMainWindow();
                if (visitor != null) visitor.OpenChat();
            };

            App.Router.VisitorList.CollectionChanged += (s, e) => AlertNewVisitors(e);
            App.Router.OpenChats.CollectionChanged += (s, e) =>
            {
                if (e.NewItems == null) return;
                foreach (Chat chat in e.NewItems)
                {
                    var visitor = chat.Visitor;
                    chat.ChatState.ChatStateChanged += (sender, args) =>
                    {
                        if (args.NewState == ChatStates.Unread)
                            AlertWhenInactive(GetString.Get("txt_NewMessage"), visitor.DisplayName + ": " + visitor.LastVisitorMessage, visitor);
                    };
                }
            };

            App.Browser.PropertyChanged += (s, e) => UpdateCobrowsePreview();
            App.Settings.SettingsSaving += (s, e) => UpdateCobrowsePreview();
            DependencyPropertyDescriptor.FromProperty(ChatOperatorList.SelectedOperatorProperty, typeof(ChatOperatorList))
                .AddValueChanged(operatorList, (s, e) =>
                {
                    // Picking an operator opens the dialog with them and closes the list.
                    var selected = operatorList.SelectedOperator;
                    if (selected == null) return;
                    cmdOperators.IsChecked = false;
                    operatorList.SelectedOperator = null;
                    selected.ShowWindow();
                });

            // The recent chats list closes on any other key or on a click.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Tab) App.Debug.LastVisitorChats = false;
            };
            PreviewMouseDown += (s, e) =>
            {
                if (!lastVisitorChats.IsMouseOver) App.Debug.LastVisitorChats = false;
            };
            Deactivated += (s, e) => App.Debug.LastVisitorChats = false;

            StateChanged += (s, e) =>
            {
                // MinimizeAction 1: minimizing hides the window into the tray.
                if (WindowState == WindowState.Minimized && App.Settings.MinimizeAction == 1)
                    HideToTray();
            };

            IsVisibleChanged += (s, e) =>
            {
                if (!IsVisible) return;
                _inTray = false;
                UpdateTrayIcon();
            };

            Loaded += (s, e) =>
            {
                App.UI.MainWindowLoaded.Set();
                if (App.Settings.OpenLogWindow)
                    LogWindow.Show();
            };

            CreateTrayIcon();
        }

        public bool IsClosing { get; private set; }

        public bool ShowInformationBanner
        {
            get { return (bool)GetValue(ShowInformationBannerProperty); }
            set { SetValue(ShowInformationBannerProperty, value); }
        }

        private void CloseInformationBanner(object sender, RoutedEventArgs e)
        {
            ShowInformationBanner = false;
        }

        /// <summary>
        /// The first login of the session builds a spare chat tab, so the first chat opens fast.
        /// </summary>
        internal void OnLoggedIn()
        {
            App.UI.RefreshTitle();
            if (_cachePrepared) return;
            _cachePrepared = true;
            ChatCache.PrepareCache(((TabLayoutViewModel)tabLayout.DataContext).Tabs);
        }

        /// <summary>
        /// Tab (the OpenUnreadChatsList hotkey) opens the recent chats list, and each further
        /// press moves to the next chat in it.
        /// </summary>
        private void NextLastVisitorChat()
        {
            if (!App.Debug.LastVisitorChats)
                App.Debug.LastVisitorChats = true;
            else
                App.Debug.LastVisitorChatIndex++;
        }

        private void UpdateCobrowsePreview()
        {
            App.Miscalenious.DoOnUIThreadAsync(() =>
                cobrowsePreview.Visibility = App.Browser.PreviewVisible && App.Settings.CobrowsePreview ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Visitors who come after the first list of the session are announced when
        /// NotifyAboutNewVisitors is set.
        /// </summary>
        private void AlertNewVisitors(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems == null || !App.Settings.NotifyAboutNewVisitors || !App.Visitors.ReceivedVisitorList) return;
            foreach (var visitor in e.NewItems.OfType<Visitor>().Where(c => c.ChatState == VisitorState.Browse))
                AlertWhenInactive(GetString.Get("txt_NewVisitor"), visitor.DisplayName, visitor);
        }

        /// <summary>
        /// Shows a toast at the screen corner while the window is not active; a click on it
        /// opens the visitor's chat.
        /// </summary>
        private void AlertWhenInactive(string title, string text, Visitor visitor)
        {
            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                if (!Utils.IsActive(this))
                    _notifications.ShowAlert(title, text, visitor);
            });
        }

        #region Closing

        /// <summary>
        /// CloseAction 0 closes the window (and so the application), 1 minimizes it and 2 hides
        /// it into the tray. Exiting and updating always close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!App.Exiting && !App.UI.UpdateInProgress)
            {
                if (App.Settings.CloseAction == 1)
                {
                    e.Cancel = true;
                    WindowState = WindowState.Minimized;
                    return;
                }
                if (App.Settings.CloseAction == 2)
                {
                    e.Cancel = true;
                    HideToTray();
                    return;
                }
            }

            base.OnClosing(e);
            if (!e.Cancel) IsClosing = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            _notifications.Close();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            base.OnClosed(e);
        }

        #endregion

        #region Tray

        private void CreateTrayIcon()
        {
            _trayAlwaysShow = new Forms.MenuItem(GetString.Get("txt_tray_AlwaysShow"), (s, e) =>
            {
                App.Settings.AlwaysShowTrayIcon = !App.Settings.AlwaysShowTrayIcon;
                App.Settings.Save();
                UpdateTrayIcon();
            });

            _trayIcon = new Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location),
                ContextMenu = new Forms.ContextMenu(new[]
                {
                    new Forms.MenuItem(GetString.Get("txt_tray_OpenApplication"), (s, e) => App.UI.ShowMainWindow()),
                    _trayAlwaysShow,
                    new Forms.MenuItem("-"),
                    new Forms.MenuItem(GetString.Get("txt_tray_Exit"), (s, e) => App.Exit(false))
                })
            };
            _trayIcon.MouseClick += (s, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left) App.UI.ShowMainWindow();
            };
            UpdateTrayIcon();
        }

        /// <summary>
        /// The icon shows while the window is in the tray, and always when AlwaysShowTrayIcon is
        /// set.
        /// </summary>
        internal void UpdateTrayIcon()
        {
            if (_trayIcon == null) return;
            var text = Title ?? "";
            // NotifyIcon.Text takes at most 63 characters.
            _trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            _trayAlwaysShow.Checked = App.Settings.AlwaysShowTrayIcon;
            _trayIcon.Visible = _inTray || App.Settings.AlwaysShowTrayIcon;
        }

        internal void HideToTray()
        {
            _inTray = true;
            Hide();
            UpdateTrayIcon();
            if (_trayTipShown) return;
            _trayTipShown = true;
            _trayIcon.ShowBalloonTip(3000, Title, GetString.Get("txt_tray_ApplicationIsStillRunning"), Forms.ToolTipIcon.Info);
        }

        #endregion
    }
}
