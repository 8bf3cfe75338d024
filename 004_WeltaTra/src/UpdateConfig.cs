/*
 * Works out where the program is installed, which version is running and how its data folder and
 * service are named, and holds per-machine update settings stored as JSON under the all-users
 * profile. The static constructor runs before any static member is used, so BaseDir, Prefix and
 * ApplicationName are settled before any derived name or path is built. Read and Write both locate
 * update.config through ApplicationDataDirectory, so a prefix file changes which config they
 * touch. GetWebClient turns a loaded instance's proxy settings into a web client whose requests
 * time out after 14 seconds.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Net;
using System.Reflection;

namespace WeltaTra
{
    [System.Runtime.Serialization.DataContract]
    public class UpdateConfig
    {
        public const string LauncherLegacyName = "TalneDorLauncher.exe";
        public static string BaseDir = @"C:\Program Files (x86)\TalneDor";
        public static string ApplicationName = "TalneDor";
        public static string UpdaterServiceFile = "WeltaTra";
        public static Version CurrentVersion;
        public static string Prefix = "";

        static UpdateConfig()
        {
            // Compatibility with older releases
            string exeFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string currentFolderName = Path.GetFileName(exeFolderPath);
            // If the exe's own folder name parses as a version, the install is versioned. For
            // "...\TalneDor\4.1.2", BaseDir becomes "...\TalneDor" and CurrentVersion becomes
            // 4.1.2. Otherwise the exe folder itself is the base and the version is taken as 3.12.
            if (Version.TryParse(currentFolderName, out CurrentVersion))
            {
                BaseDir = Path.GetDirectoryName(exeFolderPath);
            }
            else
            {
                BaseDir = exeFolderPath;
                CurrentVersion = new Version(3, 12);
            }

            // The marker file is looked up only in BaseDir, and its text is trimmed, so " -beta\n"
            // gives "-beta"; a missing, empty or whitespace-only file leaves Prefix empty.
            string prefixFilePath = Path.Combine(BaseDir, "prefix");
            if (File.Exists(prefixFilePath))
            {
                string prefixValue = File.ReadAllText(prefixFilePath).Trim();
                if (!string.IsNullOrWhiteSpace(prefixValue))
                {
                    Prefix = prefixValue;
                }
            }

            // The same rule applies to "entrypoint": its trimmed text replaces ApplicationName,
            // which also renames the data folder and LauncherExecutable, so "Foo" gives "Foo.exe".
            string entryPointFilePath = Path.Combine(BaseDir, "entrypoint");
            if (File.Exists(entryPointFilePath))
            {
                string entryPointValue = File.ReadAllText(entryPointFilePath).Trim();
                if (!string.IsNullOrWhiteSpace(entryPointValue))
                {
                    ApplicationName = entryPointValue;
                }
            }
        }

        public static string ApplicationDataDirectory
        {
            get
            {
                // The prefix separates side-by-side installs. With Prefix "-beta" the data folder
                // is "TalneDor-beta", and the service name below gets the same suffix.
                return $"{ApplicationName}{Prefix}";
            }
        }

        public static string UpdaterServiceName
        {
            get
            {
                // The fixed service file name takes the same suffix as the data folder, so Prefix
                // "-beta" gives "WeltaTra-beta".
                return $"{UpdaterServiceFile}{Prefix}";
            }
        }

        public static string LauncherExecutable
        {
            get
            {
                return $"{ApplicationName}.exe";
            }
        }

        /// <summary>
        /// Looks for a folder beside the running version, named by version.ToString(), so the
        /// number of components matters: Version(4, 1) looks for "4.1", not "4.1.0".
        /// </summary>
        public static bool VersionExists(Version version)
        {
            return Directory.Exists(Path.Combine(BaseDir, version.ToString()));
        }

        [System.Runtime.Serialization.DataMember]
        public string Login;
        [System.Runtime.Serialization.DataMember]
        public string ProxyLogin;
        [System.Runtime.Serialization.DataMember]
        public string ProxyPassword;
        [System.Runtime.Serialization.DataMember]
        public string ProxyServer;
        [System.Runtime.Serialization.DataMember]
        public int ProxyPort;
        [System.Runtime.Serialization.DataMember]
        public bool UseProxy;
        [System.Runtime.Serialization.DataMember]
        public bool UseProxyDefault;
        [System.Runtime.Serialization.DataMember]
        public int? UpdateCheckInterval;

        /// <summary>
        /// Every failure is swallowed, whether the file is missing, AllUsersProfile is unset or the
        /// JSON is malformed, and a fresh instance with default fields is returned, so callers
        /// never receive null.
        /// </summary>
        public static UpdateConfig Read()
        {
            UpdateConfig config = null;

            try
            {
                string filePath = Path.Combine(Environment.GetEnvironmentVariable("AllUsersProfile"), ApplicationDataDirectory, "update.config");
                using (StreamReader reader = File.OpenText(filePath))
                {
                    var data = reader.ReadToEnd();
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateConfig));
                    // The whole text is read first and then turned back into UTF-8 bytes, because
                    // the serializer reads from a stream.
                    config = (UpdateConfig)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(data)));

                    reader.Close();
                }
            }
            catch (Exception) { }

            return config ?? new UpdateConfig();
        }

        public bool Write()
        {
            try
            {
                string dirPath = Path.Combine(Environment.GetEnvironmentVariable("AllUsersProfile"), ApplicationDataDirectory);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                // FileMode.Create truncates any existing update.config, so afterwards the file
                // holds only the data members of this instance.
                using (FileStream fileStream = new FileStream(Path.Combine(dirPath, "update.config"), FileMode.Create, FileAccess.Write))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateConfig));
                    serializer.WriteObject(fileStream, this);
                }
            }
            catch (Exception)
            {
                // Any exception, including failure to create the folder, is reported only through
                // this false result.
                return false;
            }

            return true;
        }

        public class WebClientWithTimeout : WebClient
        {
            /// <summary>
            /// This field is static, so changing it affects every request built afterwards by any
            /// instance; 14 seconds becomes 14000 ms on each request.
            /// </summary>
            public static TimeSpan Timeout = TimeSpan.FromSeconds(14);
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest webRequest = base.GetWebRequest(address);
                // The base class can return null; only a real request gets the timeout.
                if (webRequest != null)
                {
                    webRequest.Timeout = (int)Timeout.TotalMilliseconds;
                }
                return webRequest;
            }
        }

        public WebClient GetWebClient()
        {
            WebClientWithTimeout webClient = new WebClientWithTimeout();

            // UseProxyDefault picks the system proxy and ignores ProxyServer, ProxyPort and the
            // credentials. Otherwise an explicit proxy is built with the stored login. If building
            // it throws, the client keeps the Proxy it was created with.
            if (UseProxy)
            {
                try
                {
                    webClient.Proxy = this.UseProxyDefault ?
                                    WebRequest.GetSystemWebProxy() :
                                    new WebProxy(ProxyServer, ProxyPort)
                                    {
                                        Credentials = new NetworkCredential(ProxyLogin, ProxyPassword)
                                    };
                }
                catch (Exception)
                {
                    // We will not use a proxy if something is wrong with settings
                }
            }

            return webClient;
        }

        /// <summary>
        /// The JSON serializer does not run field initializers on the objects it creates, so a
        /// config read from disk keeps the Channel value from the file, or null if the key is
        /// absent. Only instances made with new start at "release".
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Channel = "release";
    }
}
