using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DesktopClient.Controls;
using DesktopClient.Model;
using DesktopClient.Views.Controls.MainLayout;
using Utils = DesktopClient.Model.Utils;

namespace DesktopClient.View
{
    public partial class LoginWindow : RhWindow
    {
        /// <summary>
        /// Only one login window is tracked. Every close path must reset this, or the next Show
        /// reports a critical error.
        /// </summary>
        private static LoginWindow _instance;
        private readonly Action<bool> _callback;
        private Action _onShown;

        public static void Show(bool autoLoginEnabled = true, Action<bool> callback = null,
            Action activated = null, Action onShown = null)
        {
            if (_instance != null)
                App.Debug.CriticalError("Окно логина не было корректно закрыто!");

            var newInstance = new LoginWindow(callback, autoLoginEnabled, onShown);
            _instance = newInstance;
            newInstance.Activated += (s, e) =>
                                     DispatcherHelper.Dispatch(() =>
                                                               {
                                                                   if (activated != null)
                                                                       activated();
                                                               });
            // Blocks until DialogResult is set or the window is closed.
            newInstance.ShowDialog();
        }

        public static string Status { get; set; }

        public static void CloseIfOpen()
        {
            if (_instance == null)
                return;

            // Queued on the window's dispatcher so it can be called from any thread. It only
            // hides, so _instance stays set.
            _instance.Dispatcher.BeginInvoke((Action)_instance.Hide);
        }

        public LoginWindow(Action<bool> callback, bool autoLoginEnabled = true, Action onShown = null)
        {
            // Screen bounds are in pixels, while Top and Left are device-independent units.
            Top = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height/2 - 161;
            Left = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width/2 - 161;
            _callback = callback;
            _onShown = onShown;
            App.Settings.UseDefaultCredentials = false;
            InitializeComponent();
            Title = App.WhiteLabel.Title;
            Cursor = Cursors.Wait;
            Loaded += (s, e) =>
                      {
                          // Measured once, on the first Loaded, from the application's recorded
                          // start time.
                          var elapsed = DateTime.Now - DesktopApplication.StartupTime;
                          if (DesktopApplication.IsStartedAutomatically)
                              App.BusinessLog.StartupTimeAutoLaunch
                                 .Value = (int) elapsed.TotalMilliseconds;
                          else
                              App.BusinessLog.StartupTime
                                 .Value = (int) elapsed.TotalMilliseconds;
                          
                          // A zero-interval timer moves the rest of the setup to a later
                          // dispatcher pass instead of running it inside Loaded.
                          var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher.CurrentDispatcher);
                          timer.Tick += (sender, args) =>
                                        {
                                            // Stopped on the first tick so the setup runs once.
                                            timer.Stop();
                                            
                                            Cursor = Cursors.Arrow;
                                            HeaderVisibility = Visibility.Visible;
                                            BorderThickness = new Thickness(1);
                                            ShowLoginControl(autoLoginEnabled);
                                            HookDrag();
                                            FlashIfRequired();
                                        };
                          timer.Interval = TimeSpan.FromMilliseconds(0);
                          timer.Start();
                      };
        }

        private void FlashIfRequired()
        {
            if (Utils.IsActive(this))
                return;
            Utils.FlashWindow(this);
        }

        private void HookDrag()
        {
            MouseLeftButtonDown +=
                (s, e) =>
                {
                    // DragMove throws when the left button is no longer pressed, so failures are
                    // ignored.
                    try
                    {
                        DragMove();
                    }
                    catch (Exception)
                    {
                    }
                };
        }


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing without setting DialogResult, such as with the system close button, exits
            // the application.
            if (!IsClosingByDialogResult)
                App.Exit(false);
        }

        private void ShowLoginControl(bool autoLoginEnabled)
        {
            var control = new LoginControl(autoLoginEnabled);
            control.OnCloseWindow += (s, e) =>
                                     {
                                         Status = "[OnCloseWindow] started";
                                         try
                                         {
                                             if (e.Item == false)
                                             {
                                                 Status = "[OnCloseWindow] user pressed <No>. Exiting...";
                                                 // Cleared before DialogResult closes the window, so
                                                 // a later Show does not report an improper close.
                                                 _instance = null;
                                                 if (_callback != null)
                                                     _callback(false);
                                                 DialogResult = false;
                                                 return;
                                             }
                                             Status = "[OnCloseWindow] calling callback";
                                             // The callback runs first. The window then stays open
                                             // until the main window signals it has loaded.
                                             if (_callback != null)
                                                 _callback(true);

                                             var timer = new DispatcherTimer
                                                         {
                                                             Interval = TimeSpan.FromMilliseconds(50)
                                                         };

                                             var t = 0;     
                                             timer.Tick += (sender, args) =>
                                             {
                                                 t += 50;
                                                 Status = "[OnCloseWindow] on timer event. Waiting for main window to load for " + t + "ms";

                                                 // Stopped during each check so ticks cannot pile up.
                                                 // WaitOne(1) blocks the UI thread for at most 1 ms.
                                                 // Polling repeats every 50 ms with no limit.
                                                 timer.Stop();
                                                 var mainWindowLoaded = App.UI.MainWindowLoaded.WaitOne(1);
                                                 if (mainWindowLoaded)
                                                 {
                                                     Status = "[OnCloseWindow] main widnow loaded";
                                                     _instance = null;
                                                     DialogResult = true;
                                                     return;
                                                 }

                                                 timer.Start();
                                             };
                                             timer.Start();
                                         }
                                         catch (Exception exception)
                                         {
                                             // Errors are only logged, and the window stays open.
                                             ExceptionManager.Error(exception, "Error in ShowLoginControl=>OnCloseWindow");
                                         }
                                     };
            control.OnShowProxyWindow += (s, e) => ProxyWindow.Show(this);

            container.Content = control;
            // Invoked only after the login control is in place.
            if (_onShown != null)
                _onShown();
        }

        public static void HideWindow()
        {
            if (_instance == null)
                return;
            try
            {
                _instance.Hide();
            }
            catch (Exception)
            {}
        }

        public static void ShowIfHidden()
        {
            if (_instance == null)
                return;
            ((Window)_instance).Show();
        }
    }
}
