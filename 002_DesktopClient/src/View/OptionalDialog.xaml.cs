using System;
using System.Windows;
using DesktopClient.Controls;

namespace DesktopClient.View
{
    /// <summary>
    /// Confirmation that the operator may turn off: OK with "don't show this again" ticked also
    /// runs the dontShowAgain action.
    /// </summary>
    public partial class OptionalDialog : RhWindow
    {
        /// <summary>
        /// True when the operator confirmed with OK.
        /// </summary>
        public static bool ShowDialog(string title, string text, Action dontShowAgain)
        {
            var dialog = new OptionalDialog { Title = title };
            dialog.txtText.Text = text;
            var result = dialog.ShowDialog() == true;
            if (result && dialog.chkDontShowAgain.IsChecked == true && dontShowAgain != null)
                dontShowAgain();
            return result;
        }

        private OptionalDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
