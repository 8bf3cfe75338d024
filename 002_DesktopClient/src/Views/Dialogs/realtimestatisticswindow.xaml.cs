/*
 * Shows real-time statistics in a window. Its button opens the full statistics page through
 * Utils.OpenLink, using an address built by appending a fixed path to the localized website
 * address.
 */
using System.Windows;
using DesktopClient.Controls;
using DesktopClient.Model;
using DesktopClient.Logic;

namespace DesktopClient.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for RealtimeStatisticsWindow.xaml
    /// </summary>
    public partial class RealtimeStatisticsWindow : RhWindow
    {
        public RealtimeStatisticsWindow()
        {
            InitializeComponent();
        }

        private void OpenFullStatistics(object sender, RoutedEventArgs e)
        {
            Utils.OpenLink( GetString.Get("txt_website") + @"/my/statistics");
        }
    }
}
