/*
 * Copies general preferences between App.Settings and this page's controls. Load puts each value
 * into a combo box, check box or text box, and Save writes them back. Where the setting is a
 * string or a boolean, both methods map it to and from a combo box index. Save also calls
 * App.UpdateAutorun and derives QuickResponseEnabledByUser from two of the saved options.
 */
namespace DesktopClient.Views.Controls.Settings
{
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Markup;
  using DesktopClient.Model;
  using DesktopClient.Views.Dialogs;
  using Extensions = DesktopClient.Model.Extensions;

  /// <summary>
  /// Interaction logic for General.xaml
  /// </summary>
  public partial class General : UserControl, ISettings
  {
    /// <summary>
    /// Constructs a new instance of this user control type.
    /// </summary>
    public General()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Load the UI
    /// </summary>
    public void Load()
    {
      cmbClose.SelectedIndex = App.Settings.CloseAction;
      cmbMinimize.SelectedIndex = App.Settings.MinimizeAction;
      // Any stored value other than "Top" selects index 1, which Save writes back as "Left".
      cmbTabs.SelectedIndex = App.Settings.TabsHeaderLocation == "Top" ? 0 : 1;
      cmbNotifications.SelectedIndex = App.Settings.AlwaysShowTrayIcon ? 1 : 0;
      chkAutoAway.IsChecked = App.Settings.AutoAwayEnabled;
      cmbAutoAway.SelectedIndex = App.Settings.AutoOfflineEnabled ? 1 : 0;
      txtAutoAway.Text = App.Settings.AutoAwayInterval.ToString();
      chkAutorun.IsChecked = App.Settings.Autorun;
      chkQuickResponses.IsChecked = App.Settings.LimitQuickResponses;
      txtQuickResponses.Text = App.Settings.QuickResponsesMaxCount.ToString();
      chkQuickResponsesTags.IsChecked = App.Settings.ShowQuickResponsesTags;
    }

    /// <summary>
    /// Save the user selections
    /// </summary>
    public void Save()
    {
      App.Settings.CloseAction = cmbClose.SelectedIndex;
      App.Settings.MinimizeAction = cmbMinimize.SelectedIndex;
      App.Settings.TabsHeaderLocation = cmbTabs.SelectedIndex == 0 ? "Top" : "Left";
      App.Settings.AlwaysShowTrayIcon = cmbNotifications.SelectedIndex == 1;
      App.Settings.AutoAwayEnabled = chkAutoAway.IsChecked ?? false;
      App.Settings.AutoOfflineEnabled = cmbAutoAway.SelectedIndex == 1;
      App.Settings.AutoAwayInterval = txtAutoAway.Text.ToInteger(10);
      App.Settings.Autorun = chkAutorun.IsChecked ?? false;
      // This runs after Autorun is assigned, so it reads the user's new choice from App.Settings.
      App.UpdateAutorun();
      App.Settings.LimitQuickResponses = chkQuickResponses.IsChecked ?? false;
      // When the limit is unchecked, int.MaxValue is stored and the text box is ignored.
      App.Settings.QuickResponsesMaxCount = App.Settings.LimitQuickResponses ? txtQuickResponses.Text.ToInteger(int.MaxValue) : int.MaxValue;
      App.Settings.ShowQuickResponsesTags = chkQuickResponsesTags.IsChecked ?? false;
      // This must follow both assignments above. It is true if either option is on, so with the
      // limit off and tags on the result is true.
      App.Settings.QuickResponseEnabledByUser = App.Settings.LimitQuickResponses ||
                                                App.Settings.ShowQuickResponsesTags;
    }

    /// <summary>
    /// Opens the quick response settings window
    /// </summary>
    /// <param name="sender">.</param>
    /// <param name="e">.</param>
    private void OpenQuickResponseSettings(object sender, RoutedEventArgs e)
    {
      QuickResponseWindow.Show(null);
    }
  }
}
