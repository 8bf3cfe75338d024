using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DesktopClient.Model;
using DesktopClient.Views.Controls.VisitorsTab;

namespace DesktopClient.View
{
    /// <summary>
    /// App.UI: the main window, its tabs and window state, the app-wide debug hotkeys and the tray.
    /// The constructor touches no other App member.
    /// </summary>
    public class UIHelper : INotifyPropertyChanged
    {
        /// <summary>
        /// Key hotkeys (key plus Ctrl, Alt, Shift) and words typed outside text boxes.
        /// </summary>
        private readonly Dictionary<Tuple<Key, ModifierKeys>, Action> _hotkeys = new Dictionary<Tuple<Key, ModifierKeys>, Action>();
        private readonly Dictionary<string, Action> _typedWords = new Dictionary<string, Action>();
        private string _typed = "";
        private double _operatorListHeight = 200;
        private bool _shownOnce;

        public readonly ManualResetEvent MainWindowInitialized = new ManualResetEvent(false);
        public readonly ManualResetEvent MainWindowLoaded = new ManualResetEvent(false);

        /// <summary>
        /// Null until MainWindow.Create runs on the UI thread.
        /// </summary>
        public MainWindow MainWindow { get; internal set; }

        /// <summary>
        /// Set while a critical update closes the windows; the main window then closes without
        /// its close action.
        /// </summary>
        public bool UpdateInProgress { get; set; }

        /// <summary>
        /// Set by the tab that was selected last.
        /// </summary>
        public TabItemContainer ActiveView { get; set; }

        public CustomFieldHelper CustomFields
        {
            get { return CustomFieldHelper.Instance; }
        }

        public VisitorListView VisitorListControl
        {
            get { return MainWindow == null ? null : MainWindow.tabLayout.VisitorListView; }
        }

        public double OperatorListHeight
        {
            get { return _operatorListHeight; }
            set
            {
                if (_operatorListHeight == value) return;
                _operatorListHeight = value;
                OnPropertyChanged("OperatorListHeight");
            }
        }

        /// <summary>
        /// Raised by InvokeUpdateLayout so that visitor rows redraw after column changes.
        /// </summary>
        public event EventHandler UpdateLayout;

        public void InvokeUpdateLayout()
        {
            if (UpdateLayout != null) UpdateLayout(this, EventArgs.Empty);
        }

        public object FindResource(object key)
        {
            return Application.Current == null ? null : Application.Current.TryFindResource(key);
        }

        #region Main window

        public void ShowMainWindow()
        {
            if (MainWindow == null) return;
            // The first show after an automatic start goes to the tray when the settings ask so.
            if (!_shownOnce && DesktopApplication.IsStartedAutomatically && App.Settings.MinimizeToTray)
            {
                _shownOnce = true;
                MainWindow.HideToTray();
                MainWindowLoaded.Set();
                return;
            }
            _shownOnce = true;
            MainWindow.Show();
            if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
        }

        public void HideMainWindow()
        {
            if (MainWindow == null) return;
            MainWindow.Hide();
        }

        public void RefreshTitle()
        {
            if (MainWindow == null) return;
            var name = App.Connection.DisplayName;
            MainWindow.Title = string.IsNullOrEmpty(name) ? App.WhiteLabel.Title : name + " - " + App.WhiteLabel.Title;
            UpdateTrayIcon();
        }

        /// <summary>
        /// Called on the UI thread each time a session is initialized.
        /// </summary>
        public void OnLoggedIn()
        {
            if (MainWindow == null) return;
            MainWindow.OnLoggedIn();
        }

        public void UpdateTrayIcon()
        {
            if (MainWindow == null) return;
            MainWindow.UpdateTrayIcon();
        }

        public void ShowCallIcon(Visitor visitor)
        {
            if (MainWindow == null) return;
            MainWindow.tabLayout.ShowCallIcon(visitor);
            Utils.FlashWindow(MainWindow);
        }

        /// <summary>
        /// Hidden in the tray counts as minimized too.
        /// </summary>
        public bool IsMinimized
        {
            get { return MainWindow == null || MainWindow.WindowState == WindowState.Minimized || !MainWindow.IsVisible; }
        }

        public bool IsMaximized
        {
            get { return MainWindow != null && MainWindow.WindowState == WindowState.Maximized; }
        }

        public void Minimize()
        {
            if (MainWindow != null) MainWindow.WindowState = WindowState.Minimized;
        }

        public void Maximize()
        {
            if (MainWindow != null) MainWindow.WindowState = WindowState.Maximized;
        }

        public void RestoreWindowSize()
        {
            if (MainWindow != null) MainWindow.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// "left;top;width;height;state" in the invariant culture; the bounds are the normal ones
        /// even while the window is maximized.
        /// </summary>
        public string SaveWindowState(Window window)
        {
            var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
            return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4}", bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                                 window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal);
        }

        /// <summary>
        /// A missing or broken value, or bounds outside the screens, leave the window as it is.
        /// </summary>
        public void LoadWindowState(Window window, string state)
        {
            if (string.IsNullOrEmpty(state)) return;
            var parts = state.Split(';');
            double left, top, width, height;
            WindowState windowState;
            if (parts.Length != 5
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height)
                || !Enum.TryParse(parts[4], out windowState))
                return;

            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (width <= 0 || height <= 0 || !screen.IntersectsWith(new Rect(left, top, width, height))) return;

            window.Left = left;
            window.Top = top;
            window.Width = width;
            window.Height = height;
            window.WindowState = windowState;
        }

        #endregion

        #region Tabs

        /// <summary>
        /// Opens the visitor's chat (App.Router keeps it in OpenChats) and its tab, or finds them
        /// when already open. Returns null before the main window exists.
        /// </summary>
        public Chat OpenChat(Visitor visitor, bool activate = true, bool cobrowse = false)
        {
            if (visitor == null || MainWindow == null) return null;
            var chat = App.Router.OpenChat(visitor);
            // Cobrowse is a licensed feature: without it the chat opens on its dialog.
            MainWindow.tabLayout.OpenChat(chat, activate, cobrowse && App.Features.Cobrowse.IsEnabled);
            return chat;
        }

        public void CloseAllTabs()
        {
            if (MainWindow != null) MainWindow.tabLayout.CloseAllTabs();
        }

        public void CloseAllOfflineTabs()
        {
            if (MainWindow != null) MainWindow.tabLayout.CloseAllOfflineTabs();
        }

        public void GotoNextUnansweredChat()
        {
            if (MainWindow != null) MainWindow.tabLayout.GotoNextUnansweredChat();
        }

        public void GotoPreviousChat()
        {
            if (MainWindow != null) MainWindow.tabLayout.GotoPreviousChat();
        }

        #endregion

        #region Hotkeys

        /// <summary>
        /// Without modifiers given, the hotkey is Ctrl+Shift+key.
        /// </summary>
        public void SetHotKey(Key key, Action action, bool ctrl = true, bool alt = false, bool shift = true)
        {
            var modifiers = (ctrl ? ModifierKeys.Control : ModifierKeys.None)
                            | (alt ? ModifierKeys.Alt : ModifierKeys.None)
                            | (shift ? ModifierKeys.Shift : ModifierKeys.None);
            lock (_hotkeys)
                _hotkeys[Tuple.Create(key, modifiers)] = action;
        }

        /// <summary>
        /// The action runs when the word is typed while no text box has the focus.
        /// </summary>
        public void SetHotKey(string typedWord, Action action)
        {
            lock (_hotkeys)
                _typedWords[typedWord.ToLowerInvariant()] = action;
        }

        /// <summary>
        /// Makes the hotkeys and typed words work while the element (usually a window) has the
        /// keyboard focus.
        /// </summary>
        public void SubscribeOnHotKey(FrameworkElement element)
        {
            element.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnHotKeyDown), true);
            element.AddHandler(UIElement.PreviewTextInputEvent, new TextCompositionEventHandler(OnTextInput), true);
        }

        private void OnHotKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            Action action;
            lock (_hotkeys)
                _hotkeys.TryGetValue(Tuple.Create(key, Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift)), out action);
            if (action == null) return;

            e.Handled = true;
            Run(action);
        }

        private void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.OriginalSource is TextBoxBase || e.OriginalSource is System.Windows.Controls.PasswordBox || string.IsNullOrEmpty(e.Text)) return;

            _typed = (_typed + e.Text.ToLowerInvariant());
            if (_typed.Length > 20) _typed = _typed.Substring(_typed.Length - 20);

            KeyValuePair<string, Action> match;
            lock (_hotkeys)
                match = _typedWords.FirstOrDefault(c => _typed.EndsWith(c.Key, StringComparison.Ordinal));
            if (match.Value == null) return;

            _typed = "";
            Run(match.Value);
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "UIHelper", "Hotkey action failed");
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
