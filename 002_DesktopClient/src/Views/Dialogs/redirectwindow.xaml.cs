/*
 * Dialog that holds an operator and a message text and binds to itself. SendCommand closes it with
 * DialogResult true, so the caller can then read Operator and the entered Message.
 */
using System.Windows.Input;
using DesktopClient.Controls;
using DesktopClient.Model;

namespace DesktopClient.Views.Dialogs
{
    public partial class RedirectWindow : RhWindow
    {
        public Operator Operator { get; private set; }
        public string Message { get; set; }
        public RedirectWindow(Operator op)
        {
            InitializeComponent();
            Operator = op;
            DataContext = this;
        }

        private void Redirect()
        {
            DialogResult = true;
        }

        public ICommand SendCommand
        {
            get
            {
                return new RelayCommand(Redirect);
            }
        }
    }
}
