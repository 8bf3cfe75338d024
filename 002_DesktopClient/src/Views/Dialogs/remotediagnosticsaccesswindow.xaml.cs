/*
 * Asks for an access code and closes with DialogResult true only when AccessCode.Check accepts the
 * entered text. Otherwise it shows a fixed notification and stays open for another try.
 */
using System.Windows;
using System.Windows.Controls;
using DesktopClient.Controls;
using DesktopClient.Logic;
using RemoteDiagnostics.Types;

namespace DesktopClient.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for RemoteDiagnosticsAccessWindow.xaml
    /// </summary>
    public partial class RemoteDiagnosticsAccessWindow : RhWindow
    {
        public RemoteDiagnosticsAccessWindow()
        {
            InitializeComponent();
        }

        private void DoConnect(object sender, RoutedEventArgs e)
        {
            if(AccessCode.Check(txtCode.Text))
                DialogResult = true;
            else
            {
                Messages.Notification("Неверный код доступа");
            }
        }
    }
}
