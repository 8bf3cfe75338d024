/*
 * Copies six shared App.Settings values into five checkboxes and a path control on Load, and
 * writes the control values back into App.Settings on Save.
 */
using DesktopClient.Model;

namespace DesktopClient.Views.Controls.Settings
{
    /// <summary>
    /// Interaction logic for Advanced.xaml
    /// </summary>
    public partial class Advanced : ISettings
    {
        public Advanced()
        {
            InitializeComponent();
        }

        public void Load()
        {
            chkSpelling.IsChecked = App.Settings.CheckSpell;
            chkMulti.IsChecked = App.Settings.OneInstance;
            chkLiveVisitorList.IsChecked = App.Settings.LiveVisitorListUpdate;
            chkPreload.IsChecked = App.Settings.CobrowsePreloading;
            chkPreview.IsChecked = App.Settings.CobrowsePreview;
            txtPath.Path = App.Settings.UploadPath;
        }

        public void Save()
        {
            // IsChecked is a nullable bool, so an indeterminate (null) checkbox is saved as false.
            App.Settings.CheckSpell = chkSpelling.IsChecked ?? false;
            App.Settings.OneInstance = chkMulti.IsChecked ?? false;
            App.Settings.LiveVisitorListUpdate = chkLiveVisitorList.IsChecked ?? false;
            App.Settings.CobrowsePreloading = chkPreload.IsChecked ?? false;
            // Preview is stored only when preloading is also on: with preloading unchecked and
            // preview checked, false is saved.
            App.Settings.CobrowsePreview = App.Settings.CobrowsePreloading && (chkPreview.IsChecked ?? false);
            App.Settings.UploadPath = txtPath.Path;
        }
    }
}
