using System.Windows;
using System.Windows.Controls;
using DesktopClient.Model;

namespace DesktopClient.Snags
{
    /// <summary>
    /// A small control that shows help on quick responses.
    /// </summary>
    public partial class QuickResponseHelp : UserControl
    {
        public QuickResponseHelp()
        {
            // Loads the XAML markup, which wires the close action to Close.
            InitializeComponent();
        }

        /// <summary>
        /// Stop showing this help and save the settings.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            // Clearing the flag before saving is what keeps the panel from appearing again;
            // without the save it would return on next start.
            App.Settings.ShowQuickResponseHelp = false;
            App.Settings.Save();
        }
    }
}
