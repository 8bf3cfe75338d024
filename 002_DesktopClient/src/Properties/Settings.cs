namespace DesktopClient.Properties
{
    using System;

    public sealed partial class Settings
    {
        /// <summary>
        /// Raised on every Save, before the values are written, so listeners can react to the
        /// settings the user has just stored.
        /// </summary>
        public event EventHandler Saving;

        public Settings()
        {
            SettingsSaving += (sender, e) =>
                                  {
                                      var handler = Saving;
                                      if (handler != null) handler(this, EventArgs.Empty);
                                  };
        }
    }
}
