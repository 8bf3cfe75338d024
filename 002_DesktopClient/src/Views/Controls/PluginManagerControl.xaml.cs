/*
 * Shows the plugins from App.Plugins in a grid and lets the user install, uninstall or update the
 * selected one. Selecting a row fills the description and enables only the buttons that fit that
 * plugin's Installed and HasUpdate flags. Update uses the same InstallPlugin call as Install.
 * After a successful call the list is fetched again and rebound; a failed call only shows a
 * warning.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.Views.Controls
{
    public partial class PluginManagerControl : UserControl
    {
        /// <summary>
        /// Replaced as a whole by each Refresh; the grid is bound to this list.
        /// </summary>
        private List<PluginInfo> _plugins;
        /// <summary>
        /// Null when no row is selected, and Install and Uninstall then do nothing.
        /// </summary>
        private PluginInfo _selectedPlugin;

        public PluginManagerControl()
        {
            InitializeComponent();

            // For example, a plugin with Installed true and HasUpdate false enables only
            // Uninstall; with no selection all three buttons are disabled and the description is
            // cleared.
            grid.SelectionChanged += (s, e) =>
            {
                _selectedPlugin = grid.SelectedItem as PluginInfo;
                txtDescription.Text = _selectedPlugin == null ? "" : _selectedPlugin.Description;
                cmdInstall.IsEnabled = _selectedPlugin != null && !_selectedPlugin.Installed;
                cmdUninstall.IsEnabled = _selectedPlugin != null && _selectedPlugin.Installed;
                cmdUpdate.IsEnabled = _selectedPlugin != null && _selectedPlugin.HasUpdate;
            };
            cmdInstall.Click += (s, e) => Install();
            cmdUninstall.Click += (s, e) => Uninstall();
            // Update reuses the install path, so it passes the same second argument as Install.
            cmdUpdate.Click += (s, e) => Install();
            Refresh();
        }


        private void Refresh()
        {
            _plugins = App.Plugins.GetPlugins();
            // Setting null first makes the grid reset its rows even if GetPlugins hands back the
            // same list instance.
            grid.ItemsSource = null;
            grid.ItemsSource = _plugins; 
        }

        private void Install()
        {
            // The local copy keeps the call and the message on the plugin that was selected when
            // the click happened.
            var plugin = _selectedPlugin;
            if (plugin == null) return;
            if (App.Plugins.InstallPlugin(plugin, true))
            {
                Messages.Notification(string.Format("Плагин {0} успешно установлен", plugin.Name), "Notification");
                // Reloading only on success lets the rows and buttons show the new Installed and
                // HasUpdate values.
                Refresh();
            }
            else
                Messages.Warning("Ошибка установки плагина", "Warning");
        }

        private void Uninstall()
        {
            var plugin = _selectedPlugin;
            if (plugin == null) return;
            if (App.Plugins.UninstallPlugin(plugin))
            {
                Messages.Notification(string.Format("Плагин {0} успешно удалён", plugin.Name), "Notification");
                Refresh();
            }
            else
                Messages.Warning("Ошибка удаления плагина", "Warning");
        }
    }
}
