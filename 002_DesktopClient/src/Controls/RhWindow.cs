using System.Windows;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Base window of the client's dialogs. It tells a close that came from setting DialogResult
    /// apart from any other close, and lets a window hide its header (the title bar).
    /// </summary>
    public class RhWindow : Window
    {
        public static readonly DependencyProperty HeaderVisibilityProperty =
            DependencyProperty.Register("HeaderVisibility", typeof(Visibility), typeof(RhWindow),
                new PropertyMetadata(Visibility.Visible, HeaderVisibilityCallback));

        /// <summary>
        /// A visible header is the normal title bar; any other value leaves the window without one.
        /// </summary>
        public Visibility HeaderVisibility
        {
            get { return (Visibility)GetValue(HeaderVisibilityProperty); }
            set { SetValue(HeaderVisibilityProperty, value); }
        }

        private static void HeaderVisibilityCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (RhWindow)d;
            window.WindowStyle = window.HeaderVisibility == Visibility.Visible ? WindowStyle.SingleBorderWindow : WindowStyle.None;
        }

        /// <summary>
        /// True once DialogResult has been set, which closes a modal window.
        /// </summary>
        public bool IsClosingByDialogResult { get; private set; }

        public new bool? DialogResult
        {
            get { return base.DialogResult; }
            set
            {
                IsClosingByDialogResult = true;
                base.DialogResult = value;
            }
        }
    }
}
