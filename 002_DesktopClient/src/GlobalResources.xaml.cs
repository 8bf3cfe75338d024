/*
 * Handlers for a resource dictionary's templates: opening links, opening a visitor's chat, showing
 * the hidden-data RTF window, copying chat text and launching file transfers. Each handler reads
 * its data from the sender's Tag, and where Tag is missing or of the wrong type it returns without
 * acting.
 */
using System;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Action = System.Action;
using Point = System.Drawing.Point;
using RemoteDiagnostics;
using DesktopClient.Model;
using System.Windows.Media.Animation;
using DesktopClient.Controls;

using System.Windows;
using System.Windows.Controls;
using Paragraph = System.Windows.Documents.Paragraph;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Ink;

using RemoteDiagnostics;
using DesktopClient.Network;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DesktopClient.View;

namespace DesktopClient
{
    public partial class GlobalResources : ResourceDictionary
    {
        public GlobalResources()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the address from the TextBlock's Tag. A string Tag is used as is, a Uri Tag gives
        /// its AbsoluteUri, and any other Tag falls back to Text.
        /// </summary>
        public void navigateLink(object sender, RoutedEventArgs e)
        {
            var link = sender as TextBlock;
            if (link == null)
                return;

            var address = (link.Tag as string) ?? link.Text;
            if (link.Tag is Uri)
            {
                address = ((Uri)link.Tag).AbsoluteUri;
            }

            // If the address fails the link check, the visible Text is tried next. If neither
            // passes, the address is still opened, or Text is opened when the address is null.
            if (Utils.IsLink(address))
            {
                Utils.OpenLink(address);
                return;
            }
            if (Utils.IsLink(link.Text))
            {
                Utils.OpenLink(link.Text);
                return;
            }
            Utils.OpenLink(address ?? link.Text);
        }

        /// <summary>
        /// Left-click handler that calls OpenChat(true, false). The middle-click handler below
        /// differs only in the first argument.
        /// </summary>
        private void OnOpenChatLinkClick(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null)
                return;

            var visitor = fe.Tag as Visitor;
            if (visitor == null) return;
            visitor.OpenChat(true, false);
        }

        /// <summary>
        /// The dialog is shown from a 100 ms DispatcherTimer, so it opens after this click handler
        /// has returned. The timer stops on its first tick, so it fires once.
        /// </summary>
        private void OnHiddenClick(object sender, MouseButtonEventArgs e)
        {
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += (_, __) =>
            {
                timer.Stop();

                // Adds two buttons. One opens the price section of the configured website, and the
                // other turns off the main window's information banner.
                App.Miscalenious.ShowRtfText("/Data/RTFs/hidden-data.rtf",
                    GetString.Get("txt_wnd_hiddendata_title"),
                    new Tuple<string, Action>(GetString.Get("txt_rb_FreeBuy"), () =>
                    {
                        Utils.OpenLink(GetString.Get("txt_website") + "/consultant-price#priceContent");
                    }),
                    new Tuple<string, Action>(GetString.Get("txt_wnd_closewindow"), () =>
                    {
                        App.UI.MainWindow.ShowInformationBanner = false;
                    }));
            };
            timer.Start();
        }

        /// <summary>
        /// Acts only when the middle button is pressed, and opens the chat with OpenChat(false,
        /// false).
        /// </summary>
        private void OnOpenChatLinkMouseClick(object sender, MouseButtonEventArgs e)
        {
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                var fe = sender as FrameworkElement;
                if (fe == null)
                    return;

                var visitor = fe.Tag as Visitor;
                if (visitor == null) return;
                visitor.OpenChat(false, false);
            }
        }

        private void menu_Copy(object sender, RoutedEventArgs e)
        {
            ChatTextBox.CopyToClipboard();
        }

        /// <summary>
        /// The sender is either a FrameworkElement or a Run, and its Tag must hold a FileTransfer.
        /// Any other Tag makes the cast throw.
        /// </summary>
        private void DownloadFile(object sender, MouseButtonEventArgs e)
        {
            FileTransfer fileTransfer;
            if (sender is FrameworkElement)
                fileTransfer = (FileTransfer)((FrameworkElement)sender).Tag;
            else
                fileTransfer = (FileTransfer)((Run)sender).Tag;

            fileTransfer.Launch();
        }
    }
}
