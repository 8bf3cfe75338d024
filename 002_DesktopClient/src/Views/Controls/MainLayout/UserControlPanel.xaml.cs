/*
 * Sets up the user panel. It creates a UserControlPanelViewModel bound to LayoutRoot, opens the
 * statistics window owned by the hosting window, and forwards language menu clicks to the view
 * model's Culture setter. When quick login is enabled, it also adds mouse shortcuts.
 */
using System.Windows.Controls;
using DesktopClient.XMPP;
using DesktopClient.Model;
using System.Windows.Input;

namespace DesktopClient.Views.Controls.MainLayout
{
    /// <summary>
    /// Interaction logic for UserControlPanel.xaml
    /// </summary>
    public partial class UserControlPanel : UserControl
    {
        readonly UserControlPanelViewModel _viewmodel;

        public UserControlPanel()
        {
            InitializeComponent();

            Loaded += (s, e) => {  };

            _viewmodel = new UserControlPanelViewModel(this);
            LayoutRoot.DataContext = _viewmodel;

            if (App.Connection.EnableQuickLogin)
            {
                // A middle-button double-click opens the account switcher and returns, and a right
                // click toggles App.Debug.DebugMode. Both exist only if EnableQuickLogin was true
                // when the panel was built.
                MouseDown += (s, e) =>
                    {
                        if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Middle)
                        {
                            Views.Dialogs.ChangeAccountWindow.Show();
                            return;
                        }

                        if (e.ChangedButton == MouseButton.Right)
                        {
                            App.Debug.DebugMode = !App.Debug.DebugMode;
                        }
                    };
            }
        }

        private void StatisticsClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Owner ties this non-modal window to the window that contains the panel.
            new Views.Dialogs.RealtimeStatisticsWindow { Owner = System.Windows.Window.GetWindow(this) }.Show();
        }

        /// <summary>
        /// The language items carry their culture in Tag; the view model asks before it restarts.
        /// </summary>
        private void LanguageClick(object sender, System.Windows.RoutedEventArgs e)
        {
            _viewmodel.Culture = (string)((System.Windows.FrameworkElement)sender).Tag;
        }
    }
}
