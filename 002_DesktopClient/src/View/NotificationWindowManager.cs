/*
 * Owns one NotificationWindow that is hidden rather than closed, so it can be reused across
 * alerts. It fills in the title and text for a visitor on the UI thread and re-raises the window's
 * click as UserAction carrying that visitor. Duration reads and writes the window's visible time
 * directly.
 */
using System;
using DesktopClient.Model;
using RemoteDiagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Net.NetworkInformation;
using System.Windows.Media.Animation;
using DesktopClient.View;
using System.Windows.Interop;
using DesktopClient.Controls;
using System.Windows.Threading;

namespace DesktopClient.View
{
    public class NotificationWindowManager
    {
        /// <summary>
        /// EN: Raised when the user clicks somewhere in the window.
        /// TR: Kullanıcı pencere içinde herhangi bir yere tıkladığında fırlatılır.
        /// </summary>
        public event EventHandler<ObjectEventArgs> UserAction;
        readonly NotificationWindow wnd;
        Visitor _visitor;
        public int Duration { get { return wnd.duration; } set { wnd.duration = value; } }

        public NotificationWindowManager()
        {
            wnd = new NotificationWindow { HideOnClose = true };
            wnd.UserAction += OnUserAction;
        }

        /// <summary>
        /// Closes only a visible window and logs any failure instead of throwing.
        /// </summary>
        public void Close()
        {
            try
            {
                if (wnd.IsVisible)
                    wnd.Close();
            }
            catch (Exception ex)
            {
                ExceptionManager.LogException(ex, "NotificationWindow", "Error while closing notification popup");
            }
        }

        public void ShowAlert(string title, string text, Visitor visitor)
        {
            // A null visitor shows nothing, and the previously stored visitor is kept.
            if (visitor == null)
                return;

            // Stored before the UI-thread dispatch, so a click always reports the visitor from the
            // most recent ShowAlert call, even if an earlier alert is still on screen.
            _visitor = visitor;

            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                try
                {
                    // Errors while filling in or showing the window are logged and not rethrown to
                    // the caller.
                    wnd.title.Text = title;
                    wnd.text.Text = text;
                    wnd.Show();
                }
                catch (Exception ex)
                {
                    ExceptionManager.LogException(ex, "NotificationWindow", "Cannot show notification");
                }
            });
        }

        /// <summary>
        /// Wraps the stored visitor in ObjectEventArgs. It is null only if no alert has been shown
        /// yet.
        /// </summary>
        public void OnUserAction(object sender, EventArgs e)
        {
            if (UserAction != null) UserAction(this, new ObjectEventArgs(_visitor));
        }
    }
}
