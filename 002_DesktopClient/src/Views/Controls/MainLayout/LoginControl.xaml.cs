/*
 * Runs the sign-in form. It fills in the saved login and password, checks the fields, copies
 * server, port and password into App.Connection, and starts the login through
 * App.Miscalenious.Async. Login_Click validates the input, calls ReadData and proxy setup, and
 * switches to the busy look with SetBusy. It then normalizes the login before DoLogin connects.
 * DoLogin retries with ConnectionConfig values when the built-in host fails, and DoLoginResult
 * goes back to the dispatcher to finish through AfterLogin or to show an error and restore the
 * form with ClearBusy. The _logining and _cancel flags let CloseClick cancel an attempt that is
 * running instead of exiting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DesktopClient.Classes;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.View;
using DesktopClient.XMPP;
using DesktopClient.Views.Dialogs;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;

namespace DesktopClient.Views.Controls.MainLayout
{
    /// <summary>
    /// Interaction logic for LoginControl.xaml
    /// </summary>
    public partial class LoginControl : UserControl
    {
        /// <summary>
        /// This is static and each new instance overwrites it, so it holds the dispatcher of the
        /// LoginControl constructed most recently.
        /// </summary>
        public static Dispatcher CurrentDispatcher { get; private set; }

        /// <summary>
        /// Automatic sign-in in Window_Loaded happens only when loginEnabled and
        /// App.Settings.LoginAutomatically are both true.
        /// </summary>
        public LoginControl(bool loginEnabled)
        {
            App.Debug.Proxy = true; // проверять прокси в DesktopClient
            App.Settings.UseDefaultCredentials = false;

            InitializeComponent();
            CurrentDispatcher = Dispatcher;
            autoLoginEnabled = loginEnabled;

            // This is assigned after InitializeComponent because the setter resizes rowServer and
            // enables txtServer. The setter ignores a value equal to the current field, so a false
            // setting leaves the XAML layout as declared.
            ShowLoginServer = App.Settings.ShowLoginServer;

            // A click on the settings text only raises OnShowProxyWindow, and nothing happens when
            // no handler is attached.
            txtSettings.MouseLeftButtonDown += (s, e) =>
                                                   {
                                                       if (OnShowProxyWindow != null) OnShowProxyWindow(this, EventArgs.Empty);
                                                   };

            chkTesting.IsChecked = App.Connection.IsTestServer;

            App.UI.SubscribeOnHotKey(this);

            // The saved login list is bound and focus is requested on Loaded, once the element is
            // in the visual tree.
            Loaded += (s, e) =>
            {
                txtLogin.ItemsSource = App.Settings.LoginList;
                txtLogin.Focus();
            };

            // A single saved password is copied into the per-login App.Passwords map under the
            // last login. AfterLogin clears LastPassword, so this copy stops after the next
            // successful sign-in.
            if (!string.IsNullOrEmpty(App.Settings.LastPassword))
            {
                App.Passwords[App.Settings.LastLogin] = App.Settings.LastPassword;
            }

            // The password box is filled from the map, and an unknown login gives an empty box.
            txtPassword.Password = GetLoginPassword(App.Settings.LastLogin);

            ConfigureQuickLogin();
        }

        /// <summary>
        /// With quick login off, the logo keeps its normal cursor and no click handler. With it on,
        /// a click opens the account switcher.
        /// </summary>
        private void ConfigureQuickLogin()
        {
            if (!App.Connection.EnableQuickLogin)
            {
                return;
            }

            logo.Cursor = Cursors.Hand;
            logo.MouseLeftButtonDown += (s, e) => ChangeAccountWindow.Show();
        }

        string GetLoginPassword(string login)
        {
            if (App.Passwords.ContainsKey(login)) return App.Passwords[login];
            return string.Empty;
        }

        /// <summary>
        /// Вызов окна прокси
        /// </summary>
        public event EventHandler OnShowProxyWindow;
        public event EventHandler<EventArgs<bool>> OnCloseWindow;
        readonly bool autoLoginEnabled;
        bool showLoginServer;
        /// <summary>
        /// _logining is true from the start of DoLogin until its login attempts end, and CloseClick
        /// reads it to choose between cancelling and exiting. _cancel is reset at each DoLogin
        /// start and checked at only two points there.
        /// </summary>
        bool _logining;
        bool _cancel;

        public bool ShowLoginServer
        {
            get { return showLoginServer; }
            set
            {
                if (showLoginServer == value) return;
                showLoginServer = value;

                // When the field is shown, the server column takes 1.2 star of the grid width.
                // When hidden, the column is 0 pixels and the field is also disabled.
                rowServer.Width = value ? new GridLength(1.2, GridUnitType.Star) : new GridLength(0, GridUnitType.Pixel);
                txtServer.IsEnabled = value;
            }
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // The checks run before SetBusy, so each early return leaves the form enabled for
            // correction.
            if (txtLogin.Text.Length == 0)
            {
                ExceptionManager.ShowError(GetString.Get("msg_login_EnterLogin"));
                return;
            }

            if (txtPassword.Password.Length == 0)
            {
                ExceptionManager.ShowError(GetString.Get("msg_login_EnterPassword"));
                return;
            }

            // ReadData fills App.Connection.Server, Port and UserPassword, which DoLogin reads
            // later.
            ReadData();

            if (!App.Connection.ConfigureProxy())
            {
                ExceptionManager.ShowError(GetString.Get("msg_invalid_proxy_settings"));
                return;
            }

            SetBusy();

            // The text is read and lowercased here in the click handler before the async work. For
            // example, "User@Host" becomes "user@host" before NormalizeLogin sees it.
            string original_login = txtLogin.Text.ToLower();

            App.Miscalenious.Async(() => {
                App.Connection.NormalizeLogin(original_login, (login) =>
                {
                    // The normalized login from the callback is stored as both the current and the
                    // last-used login before DoLogin runs.
                    App.Connection.UserLogin = login;
                    App.Connection.LastUsedLogin = login;

                    DoLogin();
                });
            }, () => {
                 // This second delegate shows a generic message and undoes SetBusy.
                 Messages.Error("Critical error while logging in");
                ClearBusy();
            }, 0, "Normalize login");
        }

        /// <summary>
        /// Changes to the form go through Dispatcher.BeginInvoke, either in DoLoginResult or in the
        /// catch blocks.
        /// </summary>
        private void DoLogin()
        {
            try
            {
                _logining = true;
                _cancel = false;

                ConnectionConfig.SearchConfigurationAvailableForConnection();

                // This is the first cancel checkpoint, after the configuration search and before
                // any login attempt.
                if (_cancel) throw new OperationCanceledException("Canceled");

                App.Connection.RestoreStateFromPreviousSession();

                // A null callback is passed here, unlike in the static Login, so the outcome is
                // taken from the return value.
                LoginResult result = App.Connection.Login(App.Connection.UserLogin, App.Connection.UserPassword, App.Connection.Server, App.Connection.Port, "", null, true);

                // An empty host or one of the two built-in host names counts as the default
                // server. Only then may the fallback configuration replace it.
                bool defaultServer = App.Connection.Server.StartsWith("talnedor.example") ||
                                            App.Connection.Server.StartsWith("xmpp.talnedor.example") ||
                                            String.IsNullOrEmpty(App.Connection.Server);

                // Если соединение не установлено, то пробуем доступную конфигурацию
                if (result == LoginResult.ConnectionError && defaultServer)
                {
                    // For example, if the first attempt against the built-in host returns
                    // ConnectionError, the host and port from ConnectionConfig.Get are tried. On
                    // Success they are written back to App.Connection; otherwise the typed server
                    // stays and the second result is reported.
                    var configuration = ConnectionConfig.Get();

                    result = App.Connection.Login(App.Connection.UserLogin, App.Connection.UserPassword,
                                                  configuration.Server, configuration.Port, "", null, true);

                    if (result == LoginResult.Success)
                    {
                        App.Connection.Server = configuration.Server;
                        App.Connection.Port = configuration.Port;
                    }
                }

                // The flag is cleared before the second checkpoint, so a close click from here on
                // exits instead of cancelling.
                _logining = false;

                // This is the second checkpoint. A cancel requested while the login calls ran
                // discards their result, even Success, because the calls themselves are not
                // interrupted.
                if (_cancel) throw new OperationCanceledException("Canceled");

                DoLoginResult(result);
            }
            catch (OperationCanceledException)
            {
                _logining = false;

                // Cancellation only restores the form and shows no message.
                Dispatcher.BeginInvoke(new Action(ClearBusy));
            }
            catch (Exception err)
            {
                _logining = false;

                ExceptionManager.Error(err, "LoginWindow", "Error while logging in");
                Dispatcher.BeginInvoke(new Action(ClearBusy));

                ExceptionDialog.Show(err, false);
            }

        }

        private void ReadData()
        {
            // Accepts "host" or "host:port". For example, "xmpp.talnedor.example:5223" gives port
            // 5223; with no colon, App.Settings.DefaultPort is used.
            var serverPort = txtServer.Text.Split(':');
            int port;
            // A non-numeric port such as "host:abc" also falls back to the default port. With
            // "host:1:2", only "1" is parsed and the rest is ignored.
            if (serverPort.Length < 2 || !int.TryParse(serverPort[1], out port)) port = App.Settings.DefaultPort;

            string server = serverPort[0];
            // An empty host or either built-in host name is replaced by the test or production
            // host, as chkTesting selects. Any other host is used as typed.
            if (String.IsNullOrEmpty(server) || server == "talnedor.example" || server == "xmpp.talnedor.example")
            {
                server = (chkTesting.IsChecked == true ? "test.xmpp.talnedor.example" : "xmpp.talnedor.example");
            }

            App.Connection.IsTestServer = chkTesting.IsChecked == true;

            App.Connection.Server = server;
            App.Connection.Port = port;
            App.Connection.UserPassword = txtPassword.Password;
        }

        private void DoLoginResult(LoginResult result)
        {
            // The switch runs on the control's dispatcher. Each listed failure case calls
            // ClearBusy before showing its message.
            Dispatcher.BeginInvoke(
                new Action(() =>
                               {
                                   switch (result)
                                   {
                                       case LoginResult.Success:
                                           AfterLogin();
                                           break;

                                       case LoginResult.ConnectionError:
                                           ClearBusy();
                                           ExceptionManager.ShowError(GetString.Get("txt_ConneectionError"));
                                           break;

                                       case LoginResult.LicenseError:
                                           ClearBusy();

                                           ExceptionManager.ShowError("Invalid license");
                                           break;

                                       case LoginResult.InvalidLoginOrPassword:
                                           ClearBusy();
                                           ExceptionManager.ShowError(GetString.Get("msg_InvalidLoginOrPassword"));
                                           break;

                                       case LoginResult.ProxyAuthorizationError:
                                           ClearBusy();
                                           ExceptionManager.ShowError(GetString.Get("msg_InvalidProxyLoginOrPassword"));
                                           break;

                                       default:
                                           break;
                                   }
                               })
                );
        }

        private void AfterLogin()
        {
            // The password is kept for this login only when SavePassword is on. Otherwise an empty
            // string is stored, which GetLoginPassword later returns as an empty box.
            App.Passwords[txtLogin.Text] = App.Settings.SavePassword ? txtPassword.Password : "";
            App.SavePasswords();

            // LastPassword is cleared because the password now lives in App.Passwords, where the
            // constructor would otherwise copy it again.
            App.Settings.LastPassword = "";
            App.Settings.LoginList = Utils.InsertCrop(App.Settings.LoginList, txtLogin.Text);
            App.Visitors.ReceivedVisitorList = false;
            App.Settings.Save();
            App.DeadLockChecker.Start();
            App.RealtimeStatistics.Signal.Set();

            txtLoginIndicator.Text = GetString.Get("txt_login_LoadingApp");

            DispatcherHelper.Dispatch(() =>
            {
                Dispatcher.BeginInvoke(new Action (() =>
                {
                    // true tells the host the sign-in succeeded, while CloseClick sends false.
                    if (OnCloseWindow != null) OnCloseWindow(this, new EventArgs<bool>(true));
                }));
            });
        }

        private void ClearBusy()
        {
            ((Storyboard)Resources["Connecting"]).Stop();

            LoginIndicator.Visibility = Visibility.Hidden;
            Layout.IsEnabled = Signin.IsEnabled = true;
            txtSettings.IsEnabled = true;
            panelConnecting.Visibility = Visibility.Collapsed;
            Signin.Visibility = Visibility.Visible;
        }

        private void SetBusy()
        {
            ((Storyboard)Resources["Connecting"]).Begin();

            LoginIndicator.Visibility = Visibility.Visible;
            Layout.IsEnabled = Signin.IsEnabled = false;
            txtSettings.IsEnabled = false;
            txtLoginIndicator.Text = GetString.Get("txt_login_Loggingin");
            panelConnecting.Visibility = Visibility.Visible;
            Signin.Visibility = Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Calling Login_Click with null arguments works because it never reads sender or e.
            if (!App.Settings.LoginAutomatically || !autoLoginEnabled) return;
            Login_Click(null, null);
        }

        private void DXWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F12 and F9 both toggle the server field, which starts hidden unless
            // App.Settings.ShowLoginServer is set.
            if (e.Key == Key.F12 || e.Key == Key.F9)
            {
                ShowLoginServer = !ShowLoginServer;
            }

            if (e.Key == Key.F11)
            {
                LogWindow.Show();
            }
        }

        void CloseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // During an attempt, the first click only requests cancellation. DoLogin notices
                // at its next checkpoint and calls ClearBusy, and a later click exits.
                if (_logining)
                {
                    _cancel = true;
                    return;
                }

                LoginWindow.HideWindow();
                App.Exit(false);
                if (OnCloseWindow != null) OnCloseWindow(this, new EventArgs<bool>(false));
            }
            catch (Exception err)
            {
                // Failures while exiting are only logged.
                ExceptionManager.LogException(err, "LoginWindow", "Error while exiting");
            }
        }

        void LoginChanged(object sender, TextChangedEventArgs e)
        {
            // Each text change reloads the password for the typed text, so a partly typed login
            // usually clears the box.
            txtPassword.Password = GetLoginPassword(txtLogin.Text);
        }

        /// <summary>
        /// Signs in without the form: no validation, normalization, busy state or default-host
        /// fallback. The outcome goes to callback.
        /// </summary>
        public static void Login(string login, string password, string server, int port, Action<LoginResult> callback)
        {
            // connection parameters
            App.Connection.UserLogin = login.ToLower();
            App.Connection.LastUsedLogin = login.ToLower();
            App.Connection.UserPassword = password;
            App.Connection.Server = server;
            App.Connection.Port = port;
            // Test mode is set only when the host exactly matches the test host.
            App.Connection.IsTestServer = server == "test.xmpp.talnedor.example";

            App.Connection.RestoreStateFromPreviousSession();
            App.Connection.Login(App.Connection.UserLogin, App.Connection.UserPassword, App.Connection.Server, App.Connection.Port, "", callback, true);
        }
    }
}
