/*
 * Binds LayoutRoot to the current session's licenses once at construction. Any exception while
 * reading App.Provider.CurrentSession.Licenses is swallowed, which leaves the DataContext unset,
 * and this control never binds it again.
 */
using DesktopClient.Model;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DesktopClient.Views.Controls.Common
{
    /// <summary>
    /// Interaction logic for LicenseList.xaml
    /// </summary>
    public partial class LicenseList : UserControl
    {
        public LicenseList()
        {
            InitializeComponent();

            try
            {
                LayoutRoot.DataContext = App.Provider.CurrentSession.Licenses;
            }
            catch (Exception) { }
        }
    }
}
