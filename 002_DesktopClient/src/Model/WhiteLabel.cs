using System;
using System.IO;
using System.Xml.Linq;
using WeltaTra;

namespace DesktopClient.Model
{
    /// <summary>
    /// The brand the client runs under. Load takes the application name from the install folder
    /// (the entrypoint file that the launcher and the updater read) and the update channel from
    /// update.config, then applies an optional whitelabel.xml next to the executable, whose root
    /// element may carry the attributes Title, Executable, Channel, Mode, WhiteMode, Theme and
    /// Updater. A channel named there is locked: the server cannot change it.
    /// </summary>
    public class WhiteLabel
    {
        public const string FileName = "whitelabel.xml";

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

            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            if (!File.Exists(file))
                return;

            var root = XElement.Load(file);
            Title = (string)root.Attribute("Title") ?? Title;
            Executable = (string)root.Attribute("Executable") ?? Executable;
            Theme = (string)root.Attribute("Theme") ?? Theme;
            Updater = (string)root.Attribute("Updater") ?? Updater;
            WhiteMode = (bool?)root.Attribute("WhiteMode") ?? WhiteMode;
            if (root.Attribute("Mode") != null)
                Mode = (Modes)Enum.Parse(typeof(Modes), (string)root.Attribute("Mode"), true);
            if (root.Attribute("Channel") != null)
            {
                Channel = (string)root.Attribute("Channel");
                IsChannelLocked = true;
            }
        }
    }
}
