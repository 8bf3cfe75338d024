/*
 * Holds the updater's settings and the install layout it derives from where the running assembly
 * sits. Optional "prefix" and "entrypoint" files in the base folder change the derived directory,
 * service and launcher names. Read and Write exchange an instance as JSON in update.config under
 * the all-users profile folder. GetWebClient builds a download client from the proxy settings.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace WeltaTra
{
    [DataContract]
    public class UpdateConfig
    {
        public const string LauncherLegacyName = "TalneDorLauncher.exe";
        public class WebClientWithTimeout : WebClient
        {
            /// <summary>
            /// Shared by all clients and read on each request, so a change applies to every later
            /// request; 14 seconds becomes 14000 ms.
            /// </summary>
            public static TimeSpan Timeout = TimeSpan.FromSeconds(14);

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest wr = base.GetWebRequest(address);
                if (wr != null)
                {
                    wr.Timeout = (int)Timeout.TotalMilliseconds;
                }

                return wr;
            }
        }

        /// <summary>
        /// Both branches of the static constructor replace this value before any member can be
        /// used.
        /// </summary>
        public static string BaseDir = @"C:\Program Files (x86)\TalneDor";
        public static string ApplicationName = "TalneDor";
        public static string UpdaterServiceFile = "WeltaTra";
        /// <summary>
        /// Computed on each access, so it reflects any overrides made in the static constructor.
        /// With ApplicationName "App" and prefix "Beta", this gives "AppBeta" and
        /// UpdaterServiceName gives "WeltaTraBeta".
        /// </summary>
        public static string ApplicationDataDirectory { get { return string.Format("{0}{1}", ApplicationName, Prefix); } }
        public static string UpdaterServiceName { get { return string.Format("{0}{1}", UpdaterServiceFile, Prefix); } }
        public static string LauncherExecutable { get { return string.Format("{0}.exe", ApplicationName); } }
        public static Version CurrentVersion;
        public static string Prefix = "";

        static UpdateConfig()
        {
            string ExeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string checkIfDirName = Path.GetFileName(ExeLocation);
            // A folder named like 3.14.2 is taken as the running version, and its parent becomes
            // the base folder. Otherwise the assembly sits directly in the base folder and the
            // version falls back to 3.12.
            if (Version.TryParse(checkIfDirName, out CurrentVersion))
            {
                // Path is c:\program files (x86)\talnedor\versionnumber\weltatra.exe
                BaseDir = Path.GetDirectoryName(ExeLocation);
            }
            else
            {
                // Path is c:\program files (x86)\talnedor\WeltaTra
                BaseDir = ExeLocation;
                CurrentVersion = new Version(3, 12);
            }

            // BaseDir must be settled first because both override files are looked up in it. Empty
            // or whitespace-only files leave the defaults in place.
            var prefixConfig = Path.Combine(BaseDir, "prefix");
            if (File.Exists(prefixConfig))
            {
                var prefixContent = File.ReadAllText(prefixConfig).Trim();
                if (!string.IsNullOrWhiteSpace(prefixContent))
                {
                    Prefix = prefixContent;
                }
            }

            var entryPointConfig = Path.Combine(BaseDir, "entrypoint");
            if (File.Exists(entryPointConfig))
            {
                var entryPointContent = File.ReadAllText(entryPointConfig).Trim();
                if (!string.IsNullOrWhiteSpace(entryPointContent))
                {
                    ApplicationName = entryPointContent;
                }
            }
        }

        [DataMember]
        public string Login;

        [DataMember]
        public string ProxyLogin;

        [DataMember]
        public string ProxyPassword;

        [DataMember]
        public string ProxyServer;

        [DataMember]
        public int ProxyPort;

        [DataMember]
        public bool UseProxy;

        [DataMember]
        public bool UseProxyDefault;

        /// <summary>
        /// Deserialization builds the object without running field initializers, so a file lacking
        /// Channel leaves it null. Only instances made with new start at "release".
        /// </summary>
        [DataMember]
        public string Channel = "release";

        [DataMember]
        public int? UpdateCheckInterval;

        public static bool VersionExists(Version version)
        {
            // Matches the versioned layout the static constructor recognises: version 3.14.2 maps
            // to BaseDir\3.14.2.
            string Path1 = Path.Combine(BaseDir, version.ToString());
            return Directory.Exists(Path1);
        }

        public static UpdateConfig Read()
        {
            UpdateConfig config = null;

            try
            {
                var configPath = Path.Combine(
                    Environment.GetEnvironmentVariable("AllUsersProfile"),
                    ApplicationDataDirectory);
                var updateConfigPath = Path.Combine(configPath, "update.config");

                using (var sr = File.OpenText(updateConfigPath))
                {
                    string ConfigString = sr.ReadToEnd();
                    var ser = new DataContractJsonSerializer(typeof(UpdateConfig));
                    config = (UpdateConfig)ser.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(ConfigString)));
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
            }

            // Any failure, such as a missing file or malformed JSON, yields a default instance, so
            // callers never receive null.
            return config != null ? config : new UpdateConfig();
        }

        public bool Write()
        {
            try
            {
                var profileFolderPath = Path.Combine(
                    Environment.GetEnvironmentVariable("AllUsersProfile"),
                    ApplicationDataDirectory);

                if (!Directory.Exists(profileFolderPath))
                {
                    Directory.CreateDirectory(profileFolderPath);
                }

                // FileMode.Create truncates an existing file so the whole file is replaced. Any
                // exception ends in a false return.
                using (var fs = new FileStream(Path.Combine(profileFolderPath, "update.config"), FileMode.Create, FileAccess.Write))
                {
                    var ser = new DataContractJsonSerializer(typeof(UpdateConfig));
                    ser.WriteObject(fs, this);
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        public WebClient GetWebClient()
        {
            WebClientWithTimeout wc = new WebClientWithTimeout();
            
            if (UseProxy)
            {
                try
                {
                    // UseProxyDefault overrides the explicit server, port and credentials. If
                    // building the proxy throws, the client keeps its default proxy.
                    wc.Proxy = UseProxyDefault ? WebRequest.GetSystemWebProxy() : new WebProxy(ProxyServer, ProxyPort) { Credentials = new NetworkCredential(ProxyLogin, ProxyPassword) };
                }
                catch (Exception) { }
            }

            return wc;
        }
    }
}
