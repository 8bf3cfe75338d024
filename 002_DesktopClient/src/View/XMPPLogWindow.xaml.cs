/*
 * Shows the connection log and a Gibraltar log viewer in a window, with checkboxes that filter
 * connection log entries by category. Filter choices and the active tab are saved as a serialized
 * LogWindowSettings string in App.Settings, and window placement is saved there too. The filters
 * live in static flags on ConnectionLogItem. The constructor loads the saved values into those
 * flags and then copies the flags into the checkboxes. UpdateFilters does the reverse, then
 * refreshes every log item's visibility and saves. Show records that the window is open, and
 * closing it clears that record.
 */
namespace DesktopClient.View
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using DesktopClient.Model;
    using Gibraltar.Agent;
    using Gibraltar.Agent.Windows;
    using System.Runtime.Serialization;

    /// <summary>
    /// Interaction logic for XMPPLogWindow.xaml
    /// </summary>
    public partial class LogWindow
    {
        /// <summary>
        /// Shows log window
        /// </summary>
        public static void Show()
        {
            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                var window = new LogWindow();
                window.Closed += (param0, param1) =>
                {
                    // When the window closes because the application or main window is shutting
                    // down, OpenLogWindow keeps its true value, so only a close made by the user
                    // alone clears it.
                    if (App.Exiting)
                    {
                        return;
                    }

                    if (App.UI.MainWindow != null && App.UI.MainWindow.IsClosing)
                    {
                        return;
                    }

                    App.Settings.OpenLogWindow = false;
                    App.Settings.Save();
                };

                // The flag is set and saved before the window appears, so it is already true by
                // the time Closed can fire.
                App.Settings.OpenLogWindow = true;
                App.Settings.Save();
                ((Window)window).Show();
            });
        }

        private LogWindow()
        {
            InitializeComponent();
            App.Debug.ClearError();
            DataContext = App.Connection;
            // Entries whose category name exactly matches one of these three strings (an ordinal,
            // case-sensitive string comparison) are cancelled and never shown in the Gibraltar
            // viewer.
            gibraltarLog.MessageFilter += (obj, args) =>
            {
                if (args.Message.CategoryName == "Connection.SEND" || args.Message.CategoryName == "Connection.RECV" ||
                    args.Message.CategoryName == "Unhandled.All.Ignored")
                {
                    args.Cancel = true;
                }
            };

            // This must run before the checkbox assignments below, because the checkboxes are
            // filled from the static flags that LoadSettings sets.
            LoadSettings();
            txtHttp.IsChecked = ConnectionLogItem.ShowHTTP;
            txtXMPP.IsChecked = ConnectionLogItem.ShowXMPP;
            txtVisitorList.IsChecked = ConnectionLogItem.ShowVisitorList;
            txtIQ.IsChecked = ConnectionLogItem.ShowIQ;
            txtMessage.IsChecked = ConnectionLogItem.ShowMessage;
            txtOther.IsChecked = ConnectionLogItem.ShowOther;
            txtSupervising.IsChecked = ConnectionLogItem.ShowSupervising;
            txtConfirmations.IsChecked = ConnectionLogItem.ShowConfirmations;
            txtCobrowse.IsChecked = ConnectionLogItem.ShowCobrowse;
            App.UI.SubscribeOnHotKey(this);

            // Both handlers below capture this local. SizeChanged can fire before the saved
            // placement is restored, and saving at that point would overwrite the stored placement
            // with the initial size.
            bool initialized = false;

            this.SourceInitialized +=
                (param0, param1) =>
                {
                    App.UI.LoadWindowState(this, App.Settings.LogWindowPlacement);

                    initialized = true;
                };

            this.SizeChanged +=
                (param0, param1) =>
                {
                    if (!initialized)
                    {
                        return;
                    }

                    App.Settings.LogWindowPlacement = App.UI.SaveWindowState(this);
                    App.Settings.Save();
                };
        }

        private void LoadSettings()
        {
            // A new LogWindowSettings, with every flag false and ActiveTab 0, is passed along with
            // the stored string.
            var settings = App.Serialization.Deserialize<LogWindowSettings>(App.Settings.LogWindowSettings, new LogWindowSettings(), true);
            ConnectionLogItem.ShowHTTP = settings.ShowHttp;
            ConnectionLogItem.ShowXMPP = settings.ShowXmpp;
            ConnectionLogItem.ShowIQ = settings.ShowIq;
            // The property names differ between the two types: ShowVisitorIq maps to
            // ShowVisitorList, and ShowConfirmation maps to ShowConfirmations.
            ConnectionLogItem.ShowVisitorList = settings.ShowVisitorIq;
            ConnectionLogItem.ShowMessage = settings.ShowMessage;
            ConnectionLogItem.ShowOther = settings.ShowOther;
            ConnectionLogItem.ShowSupervising = settings.ShowSupervising;
            ConnectionLogItem.ShowConfirmations = settings.ShowConfirmation;
            ConnectionLogItem.ShowCobrowse = settings.ShowCobrowse;
            tab.SelectedIndex = settings.ActiveTab;
        }

        /// <summary>
        /// Builds a new settings object from the current static flags and tab index and replaces
        /// the stored string. It runs after every filter or tab change.
        /// </summary>
        private void SaveSettings()
        {
            var settings = new LogWindowSettings
                {
                    ShowHttp = ConnectionLogItem.ShowHTTP,
                    ShowXmpp = ConnectionLogItem.ShowXMPP,
                    ShowVisitorIq = ConnectionLogItem.ShowVisitorList,
                    ShowIq = ConnectionLogItem.ShowIQ,
                    ShowMessage = ConnectionLogItem.ShowMessage,
                    ShowOther = ConnectionLogItem.ShowOther,
                    ShowConfirmation = ConnectionLogItem.ShowConfirmations,
                    ShowSupervising = ConnectionLogItem.ShowSupervising,
                    ShowCobrowse = ConnectionLogItem.ShowCobrowse,
                    ActiveTab = tab.SelectedIndex
                };
            App.Settings.LogWindowSettings = App.Serialization.Serialize(settings, true);
            App.Settings.Save();
        }

        #region Event handlers

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If nothing is selected, SelectedItem is null, and the exception is caught and
                // logged. Clipboard failures are handled the same way.
                Clipboard.SetText(tree.SelectedItem.ToString());
            }
            catch (Exception exception)
            {
                ExceptionManager.LogException(exception, "LogWindow.Copy_Click");
            }
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(App.Connection.GetConnectionLogText());
            }
            catch (Exception exception)
            {
                ExceptionManager.LogException(exception, "LogWindow.CopyAll_Click");
            }
        }

        /// <summary>
        /// Sets the tooltip when it is about to open, so FormattedText is only read for the item
        /// under the pointer.
        /// </summary>
        private void SetToolTipText(object sender, ToolTipEventArgs e)
        {
            var element = e.OriginalSource as FrameworkElement;
            var item = element.DataContext as ConnectionLogItem;
            element.ToolTip = item.FormattedText;
        }

        private void UpdateFilters(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, so comparing with true turns an unchecked or indeterminate
            // state into false.
            ConnectionLogItem.ShowHTTP = txtHttp.IsChecked == true;
            ConnectionLogItem.ShowXMPP = txtXMPP.IsChecked == true;
            ConnectionLogItem.ShowVisitorList = txtVisitorList.IsChecked == true;
            ConnectionLogItem.ShowIQ = txtIQ.IsChecked == true;
            ConnectionLogItem.ShowMessage = txtMessage.IsChecked == true;
            ConnectionLogItem.ShowOther = txtOther.IsChecked == true;
            ConnectionLogItem.ShowSupervising = txtSupervising.IsChecked == true;
            ConnectionLogItem.ShowConfirmations = txtConfirmations.IsChecked == true;
            ConnectionLogItem.ShowCobrowse = txtCobrowse.IsChecked == true;

            // ToList loops over a copy, so changes made to the live collection during the loop do
            // not break enumeration. UpdateVisibility applies the static flags set just above.
            foreach (var item in App.Connection.ConnectionLogItems.ToList())
            {
                item.UpdateVisibility();
            }

            SaveSettings();
        }

        private void ClearLog(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure while clearing is swallowed, so the window stays usable.
                App.Connection.ConnectionLogItems.Clear();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void ClearGiblartar(object sender, RoutedEventArgs e)
        {
            try
            {
                gibraltarLog.Clear();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Each tab switch saves at once, which keeps ActiveTab current for the next LoadSettings.
        /// </summary>
        private void ActiveTabChanged(object sender, SelectionChangedEventArgs e)
        {
            SaveSettings();
        }

        private void cmdExit_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application instead of just closing this window.
            App.Exit();
        }

        #endregion Event handlers
    }

    /// <summary>
    /// Holds the persisted log window choices. Each DataMember property is written into the string
    /// that SaveSettings stores and LoadSettings reads.
    /// </summary>
    [DataContract]
    public class LogWindowSettings
    {
        [DataMember]
        public bool IsActive { get; set; }

        [DataMember]
        public bool ShowIq { get; set; }

        [DataMember]
        public bool ShowVisitorIq { get; set; }

        [DataMember]
        public bool ShowHttp { get; set; }

        [DataMember]
        public bool ShowXmpp { get; set; }

        [DataMember]
        public bool ShowMessage { get; set; }

        [DataMember]
        public bool ShowOther { get; set; }

        [DataMember]
        public bool ShowSupervising { get; set; }

        [DataMember]
        public bool ShowConfirmation { get; set; }

        [DataMember]
        public bool ShowCobrowse { get; set; }

        /// <summary>
        /// Index into the tab control; LoadSettings assigns it to tab.SelectedIndex.
        /// </summary>
        [DataMember]
        public int ActiveTab { get; set; }
    }
}
