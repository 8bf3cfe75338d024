namespace DesktopClient.Views.Controls.Settings
{
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Markup;
  using DesktopClient.Model;
  using DesktopClient.Properties;

  /// <summary>
  /// Interaction logic for Sounds.xaml
  /// </summary>
  public partial class Sounds : UserControl, ISettings
  {
    /// <summary>
    /// Constructs a new instance of this user control type.
    /// </summary>
    public Sounds()
    {
      // Going by XAML, chkSound is a RadioButton in the "Sound" group; checked means
      // PlaySoundAlways.
      InitializeComponent();
    }

    /// <summary>
    /// Load the UI
    /// </summary>
    public void Load()
    {
      chkNewMessageSound.IsChecked = App.Settings.SoundsEnabled;
      // Each radio group has one named button, and only that button is read; checked means the
      // long sound, the unnamed sibling means the other choice.
      rbNewMessageSound.IsChecked = App.Settings.LongIncomingSound;
      chkRepeatSound.IsChecked = App.Settings.RepeatShortSound;
      chkSound.IsChecked = App.Settings.PlaySoundAlways;
      chkNewVisitorSound.IsChecked = App.Settings.SoundOnNewVisitor;
      rbNewVisitorSound.IsChecked = App.Settings.LongNewVisitorSound;
    }

    /// <summary>
    /// Save the user selections
    /// </summary>
    public void Save()
    {
      // IsChecked is a bool?, so an indeterminate state is saved as false.
      App.Settings.SoundsEnabled = chkNewMessageSound.IsChecked ?? false;
      App.Settings.LongIncomingSound = rbNewMessageSound.IsChecked ?? false;
      App.Settings.RepeatShortSound = chkRepeatSound.IsChecked ?? false;
      App.Settings.PlaySoundAlways = chkSound.IsChecked ?? false;
      App.Settings.SoundOnNewVisitor = chkNewVisitorSound.IsChecked ?? false;
      App.Settings.LongNewVisitorSound = rbNewVisitorSound.IsChecked ?? false;
    }
  }
}
