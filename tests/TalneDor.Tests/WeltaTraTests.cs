using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using WeltaTra;
using Xunit;

namespace TalneDor.Tests
{
    /// <summary>
    /// The updater run as it runs here: the built WeltaTra.exe in an install folder
    /// (base/4.1.2/WeltaTra.exe), hosted by mono-service, against the update-server stand-in that
    /// update.config names as its proxy.
    /// </summary>
    public class WeltaTraTests : IDisposable
    {
        /// <summary>
        /// Only the files present in the test output folder are copied (see the Where filter in the
        /// constructor).
        /// </summary>
        private static readonly string[] ProgramFiles =
        {
            "WeltaTra.exe", "WeltaTra.exe.config", "TalneDorLauncher.exe", "ICSharpCode.SharpZipLib.dll", "System.Buffers.dll",
            "System.Memory.dll", "System.Numerics.Vectors.dll", "System.Runtime.CompilerServices.Unsafe.dll", "System.Threading.Tasks.Extensions.dll"
        };

        /// <summary>
        /// Each test instance gets its own root, so parallel tests never share install, update or
        /// lock folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "weltatra-" + Guid.NewGuid().ToString("N"));
        private readonly string _base;
        private readonly string _updates;
        private readonly List<string> _serverLines = new List<string>();
        private readonly List<Process> _processes = new List<Process>();

        public WeltaTraTests()
        {
            _base = Path.Combine(_root, "base");
            _updates = Path.Combine(_root, "updates");
            // The install folder is named after the current version. Zips are named "from-to.zip",
            // so the chain 4.1.2-4.2, 4.2-4.3 is expected to yield base/4.3.
            var current = Directory.CreateDirectory(Path.Combine(_base, "4.1.2")).FullName;
            Directory.CreateDirectory(_updates);
            foreach (var file in ProgramFiles.Where(c => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, c))))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(current, file));
            File.WriteAllText(Path.Combine(current, "TalneDor.exe"), "client 4.1.2");
            File.WriteAllText(Path.Combine(current, "readme.txt"), "kept");
            File.WriteAllText(Path.Combine(_base, "prefix"), "-beta\n");
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                // Kill throws InvalidOperationException when the process has already exited.
                // Catching it lets the remaining processes still be stopped.
                try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
            }
            // Files still held open leave the folder behind instead of failing the test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>A zip of the given entries; a name ending in "/" is a directory entry.</summary>
        private static void WriteZip(string path, params string[] namesAndTexts)
        {
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                // The arguments are name/text pairs, so an odd count would read past the end.
                for (var i = 0; i < namesAndTexts.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(namesAndTexts[i]));
                    var bytes = System.Text.Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 600 times at 100 ms, about 60 s. The last call reports the state after
            // the final wait.
            for (var i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        private Process Start(string file, string arguments, Dictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var variable in environment ?? new Dictionary<string, string>())
                info.EnvironmentVariables[variable.Key] = variable.Value;
            var process = new Process { StartInfo = info };
            // Lines arrive on another thread, so the lock guards _serverLines against
            // ServerOutput. Output from every started process lands here, not only the server's.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_serverLines) _serverLines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            _processes.Add(process);
            return process;
        }

        private string ServerOutput()
        {
            lock (_serverLines)
                return string.Join("\n", _serverLines);
        }

        private string EventLog()
        {
            var folder = Path.Combine(_root, "eventlog");
            if (!Directory.Exists(folder))
                return "";
            // The service may be writing a log file at that moment. An unreadable file counts as
            // empty, and the next poll tries again.
            return string.Join("\n", Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(c =>
            {
                try { return File.ReadAllText(c); } catch (IOException) { return ""; }
            }));
        }

        /// <summary>Starts the stand-in and the service, with update.config pointing at the stand-in.</summary>
        private void RunService(string channel)
        {
            // The listener is opened only to obtain a free port number, then closed so
            // UpdateServer can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe")}\" {port} \"{_updates}\"");
            // The service must not start before the server is listening.
            Assert.True(WaitFor(() => ServerOutput().Contains("serving")));

            var allUsers = Path.Combine(_root, "allusers");
            Directory.CreateDirectory(Path.Combine(allUsers, "TalneDor-beta"));
            // The service reaches the server only as its proxy. Channel picks the updates
            // subfolder ("release" uses the root, as the tests show).
            File.WriteAllText(Path.Combine(allUsers, "TalneDor-beta", "update.config"),
                $"{{\"Channel\":\"{channel}\",\"UseProxy\":true,\"ProxyServer\":\"127.0.0.1\",\"ProxyPort\":{port},\"UpdateCheckInterval\":30}}");
            // The lock file lives under _root, so separate runs don't collide. MONO_EVENTLOG_TYPE
            // "local:" stores event log entries as files under eventlog, which EventLog() reads.
            Start("mono-service", $"--no-daemon -l:\"{Path.Combine(_root, "weltatra.lock")}\" \"{Path.Combine(_base, "4.1.2", "WeltaTra.exe")}\"",
                new Dictionary<string, string>
                {
                    ["AllUsersProfile"] = allUsers,
                    ["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(_root, "eventlog")
                });
        }

        [Fact]
        public void UpdatePassBuildsTheNewVersionFolderFromTheChannelsUpdates()
        {
            Directory.CreateDirectory(Path.Combine(_updates, "beta"));
            WriteZip(Path.Combine(_updates, "beta", "4.1.2-4.2.zip"), "TalneDor.exe", "client 4.2", "Plugins/", "", "Plugins/Macros/", "", "Plugins/Macros/start.py", "macro");
            WriteZip(Path.Combine(_updates, "beta", "4.2-4.3.zip"), "TalneDor.exe", "client 4.3", "Docs/notes.txt", "notes");
            WriteZip(Path.Combine(_updates, "4.1.2-5.0.zip"), "TalneDor.exe", "release channel");

            RunService("beta");

            var updated = Path.Combine(_base, "4.3");
            Assert.True(WaitFor(() => File.Exists(Path.Combine(updated, "TalneDor.exe"))), EventLog());
            Assert.Equal("client 4.3", File.ReadAllText(Path.Combine(updated, "TalneDor.exe")));
            Assert.Equal("macro", File.ReadAllText(Path.Combine(updated, "Plugins", "Macros", "start.py")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(updated, "Docs", "notes.txt")));
            // readme.txt is in no zip, so it must be carried over from 4.1.2.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(updated, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(updated, "WeltaTra.exe")));
            // The top-level TalneDor.exe in base must become a copy of the launcher.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_base, "4.1.2", "TalneDorLauncher.exe")), File.ReadAllBytes(Path.Combine(_base, "TalneDor.exe")));
            Assert.False(Directory.Exists(Path.Combine(_base, "5.0")));
            Assert.Contains("channel=beta", ServerOutput());
            // The switch of the service's path reaches the SCM, which does not exist here.
            Assert.True(WaitFor(() => EventLog().Contains("DllNotFoundException")), EventLog());
        }

        [Fact]
        public void UpToDateInstallDownloadsNothing()
        {
            // The only update ends at the installed version, so no "/files/" request may reach the
            // server.
            WriteZip(Path.Combine(_updates, "4.0-4.1.2.zip"), "TalneDor.exe", "client 4.1.2");

            RunService("release");

            Assert.True(WaitFor(() => EventLog().Contains("Application is up-to-date")), EventLog());
            Assert.DoesNotContain("/files/", ServerOutput());
            // A Temp folder under base is allowed. Any other folder would mean an update was
            // applied.
            Assert.Equal(new[] { "4.1.2" }, Directory.GetDirectories(_base).Select(Path.GetFileName).Where(c => c != "Temp"));
        }

        [Fact]
        public void BrokenUpdateLeavesNoVersionFolder()
        {
            WriteZip(Path.Combine(_updates, "4.1.2-4.2.zip"), "TalneDor.exe", "client 4.2");
            // The second link in the chain is not a zip, so neither 4.2 nor 4.3 may remain after
            // the failure.
            File.WriteAllText(Path.Combine(_updates, "4.2-4.3.zip"), "not a zip");

            RunService("release");

            Assert.True(WaitFor(() => EventLog().Contains("Update failed to install")), EventLog());
            Assert.False(Directory.Exists(Path.Combine(_base, "4.2")));
            Assert.False(Directory.Exists(Path.Combine(_base, "4.3")));
        }

        [Fact]
        public void UpdateConfigRoundTripsUnderAllUsersProfile()
        {
            var previous = Environment.GetEnvironmentVariable("AllUsersProfile");
            try
            {
                Environment.SetEnvironmentVariable("AllUsersProfile", Path.Combine(_root, "allusers"));
                var defaults = UpdateConfig.Read();
                Assert.Equal("release", defaults.Channel);
                // With no config file present, Read returns defaults: the release channel and no
                // interval.
                Assert.Null(defaults.UpdateCheckInterval);

                var config = new UpdateConfig { Channel = "beta", Login = "operator", UseProxy = true, ProxyServer = "127.0.0.1", ProxyPort = 3128, UpdateCheckInterval = 1 };
                Assert.True(config.Write());
                var read = UpdateConfig.Read();
                Assert.Equal(new object[] { "beta", "operator", true, "127.0.0.1", 3128, 1 },
                    new object[] { read.Channel, read.Login, read.UseProxy, read.ProxyServer, read.ProxyPort, read.UpdateCheckInterval });

                Environment.SetEnvironmentVariable("AllUsersProfile", null);
                // Without AllUsersProfile there is nowhere to write, and Write reports false
                // instead of throwing.
                Assert.False(config.Write());
            }
            finally
            {
                Environment.SetEnvironmentVariable("AllUsersProfile", previous);
            }
        }
    }
}
