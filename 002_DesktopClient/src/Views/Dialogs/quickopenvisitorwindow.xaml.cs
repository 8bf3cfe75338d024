/*
 * Opens a visitor's chat from the last characters of the visitor's user name, typed into a modal
 * dialog. Show toggles one shared window: if none exists it creates it and shows it modally,
 * otherwise it closes the existing one. In both cases the shared field is cleared afterwards.
 * Lookups take the first visitor in the list whose user name ends with the typed text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DesktopClient.Controls;
using DesktopClient.Model;
using DesktopClient.Views.Dialogs;

namespace DesktopClient.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for QuickOpenVisitorWindow.xaml
    /// </summary>
    public partial class QuickOpenVisitorWindow : RhWindow
    {
        public static void Show()
        {
            if (window == null)
            {
                window = new QuickOpenVisitorWindow();
                window.ShowDialog();
            }
            else
            {
                window.Close();
            }
            window = null;
        }
        private static QuickOpenVisitorWindow window;

        private QuickOpenVisitorWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => txtVisitor.Focus();
        }

        private void Find(object sender, RoutedEventArgs e)
        {
            // When nothing matches, a notification is shown and the dialog stays open.
            var match = App.Visitors.List.FirstOrDefault(c => c.Jid.UserName.EndsWith(txtVisitor.Text));
            if (match != null)
            {
                match.OpenChat(true, false);
                DialogResult = true;
            }
            else
            {
                Logic.Messages.Notification(GetString.Get("txt_visitor_not_found"));
            }
            
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            switch (txtVisitor.Text.Length)
            {
                // As soon as exactly four characters are typed, the first match opens without
                // pressing Find; a miss shows nothing.
                case 4:
                    var visitor = App.Visitors.List.FirstOrDefault(c => c.Jid.UserName.EndsWith(txtVisitor.Text));
                    if (visitor != null)
                    {
                        visitor.OpenChat(true, false);
                        DialogResult = true;
                    }
                    break;
            }
        }
    }
}
