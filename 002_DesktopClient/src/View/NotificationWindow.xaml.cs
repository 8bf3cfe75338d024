/*
 * Toast window that sits in the bottom-right corner of the work area. It fades in when shown,
 * waits, fades out, then closes or hides itself. A left click raises UserAction, and a click with
 * any button dismisses it. Close resets opacity to 0, so a window hidden with HideOnClose fades in
 * again on its next Show.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Markup;
using DesktopClient.Model;


namespace DesktopClient.View
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {
        public bool HideOnClose { get; set; }

        public NotificationWindow()
        {
            InitializeComponent();
            // Width and Height come from the XAML, so this must run after InitializeComponent. For
            // example, with a work-area right edge of 1920, Width 300 and a right border of 1,
            // Left = 1920 - 300 - 1 - 10 = 1609.
            Rect rect = SystemParameters.WorkArea;
            Left = rect.Right - Width - BorderThickness.Right - 10;
            Top = rect.Bottom - Height - BorderThickness.Bottom - 10;
            MouseUp += AlertWindow_MouseUp;
            Opacity = 0;
        }

        /// <summary>
        /// Target opacity of the fade-in. The three delays below are in milliseconds: fade-in
        /// length, fade-out length, and the visible time before the fade-out starts.
        /// </summary>
        public double opacity = 1;
        public int showDelay = 500;
        public int hideDelay = 2000;
        public int duration = 5000;

        /// <summary>
        /// EN: Raised when the user clicks somewhere in the window.
        /// TR: Kullanıcı pencere içinde herhangi bir yere tıkladığında fırlatılır.
        /// </summary>
        public event EventHandler UserAction;

        public new void Show()
        {
            base.Show();
            BeginAnimation(OpacityProperty, new DoubleAnimation { To = opacity, Duration = TimeSpan.FromMilliseconds(showDelay) });

            // After duration the toast fades out over hideDelay and closes; showing it again
            // restarts the wait and replaces the fade.
            if (_hideTimer == null)
            {
                // Created lazily on the first Show and reused after that, so only one Tick handler
                // is ever attached.
                _hideTimer = new System.Windows.Threading.DispatcherTimer();
                _hideTimer.Tick += (s, e) =>
                {
                    _hideTimer.Stop();
                    var fade = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(hideDelay) };
                    // Close here is this class's new Close, so the end of the fade honours
                    // HideOnClose.
                    fade.Completed += (s2, e2) => Close();
                    BeginAnimation(OpacityProperty, fade);
                };
            }
            _hideTimer.Stop();
            _hideTimer.Interval = TimeSpan.FromMilliseconds(duration);
            _hideTimer.Start();
        }

        private System.Windows.Threading.DispatcherTimer _hideTimer;

        void AlertWindow_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only the left button raises UserAction, but every button closes the window.
            if (e.ChangedButton == MouseButton.Left)
                OnUserAction();
            
            Close();
        }

        private void ClosePressed(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it routing further, so the window's own mouse
            // handling does not also run.
            e.Handled = true;
            Close();
        }

        public new void Close()
        {
            Opacity = 0;
            // A running fade animation would override the local Opacity value. Starting a 1 ms
            // animation to 0 replaces it, so the window really ends up transparent.
            BeginAnimation(OpacityProperty, new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(1) });
            // Hide keeps the window usable for the next Show, whereas a WPF window that has been
            // closed cannot be shown again.
            if (HideOnClose) Hide(); else base.Close();
        }

        public virtual void OnUserAction()
        {
            if (UserAction != null) UserAction(this, EventArgs.Empty);
        }
    }
}
