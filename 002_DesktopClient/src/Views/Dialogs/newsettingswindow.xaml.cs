/*
 * A settings window that loads five settings sections when it opens and, on Save, writes each
 * section before saving the application settings, updating the tray icon and closing. Hotkeys are
 * frozen while the window exists and unfrozen in OnClosed, so every way of closing it releases
 * them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using DesktopClient.Controls;
using DesktopClient.Model;
using DesktopClient.Views.Controls.Settings;

namespace DesktopClient.Views.Dialogs
{
    public partial class NewSettingsWindow : RhWindow
    {
        private readonly List<ISettings> _items;

        public NewSettingsWindow ( )
        {
            InitializeComponent();

            _items = new List<ISettings>
            {
                General, Sounds, Hotkeys, Visitors, Advanced
            };

            // Each section fills its controls before the user sees them.
            foreach ( var item in _items )
                item.Load();

            cmdSave.Click += ( sender , args ) =>
            {
                foreach ( var item in _items )
                    item.Save();

                // The sections save before the global settings are written to storage.
                App.Settings.Save();
                App.UI.UpdateTrayIcon();
                Close();
            };

            App.Hotkeys.Freeze();
        }

        protected override void OnClosed ( System.EventArgs e )
        {
            App.Hotkeys.Unfreeze();
            base.OnClosed( e );
        }

        private void NavigateToFinances ( object sender , RoutedEventArgs e )
        {
            Utils.OpenLink( GetString.Get( "txt_website" ) + "/my/finances" );
        }
    }
}
