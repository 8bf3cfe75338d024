using WeltaTra;

namespace DesktopClient.Model
{
    /// <summary>
    /// The brand the client runs under. Load takes the application name from the install folder
    /// (the entrypoint file that the launcher and the updater read) and the update channel from
    /// update.config.
    /// </summary>
    public class WhiteLabel
    {
        public string Title = "TalneDor";

        /// <summary>
        /// Application name, used for folders under Documents and as the event log source.
        /// </summary>
        public string Executable = "TalneDor";

        /// <summary>
        /// Update channel; the server may set it at login unless IsChannelLocked.
        /// </summary>
        public string Channel = "release";

        public bool IsChannelLocked;

        public Modes Mode = Modes.TalneDor;

        /// <summary>
        /// A white-label build: every feature is on, whatever the licence.
        /// </summary>
        public bool WhiteMode;

        /// <summary>
        /// The theme used while the user has chosen none.
        /// </summary>
        public string Theme = "OfficeBlue";

        /// <summary>
        /// File name under which a downloaded update is saved and started.
        /// </summary>
        public string Updater = "TalneDorSetup.exe";

        public void Load()
        {
            Executable = UpdateConfig.ApplicationName;
            Title = Executable;
            Channel = UpdateConfig.Read().Channel ?? Channel;
        }
    }
}
