using System.Windows;
using DesktopClient.Controls;

namespace DesktopClient.View
{
    /// <summary>
    /// Asks for the text of a personal invitation. ShowDialog gives true after Send with a
    /// non-blank Message.
    /// </summary>
    public partial class InvitationDialog : RhWindow
    {
        public InvitationDialog()
        {
            InitializeComponent();
            Loaded += (s, e) => txtMessage.Focus();
        }

        public string Message
        {
            get { return txtMessage.Text; }
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Message))
                return;
            DialogResult = true;
        }
    }
}
