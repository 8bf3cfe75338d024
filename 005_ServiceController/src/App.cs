/*
 * Stops the updater services and helper processes that belong to an install directory, then exits
 * with a status code. OnStartup reads the directory and a lifecycle word from the arguments, and
 * only "stop" triggers StopServices. StopServices matches services whose names start with
 * "WeltaTra" and processes whose names start with "Red". It uses NormalizePath and IsUnderBase so
 * both sides compare as full, upper-cased paths without trailing separators.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using WeltaTra;
using System.Windows;
using Process = System.Diagnostics.Process;
using Path = System.IO.Path;
using Win32Exception = System.ComponentModel.Win32Exception;
namespace ServiceController
{
    public partial class App : Application
    {
        private const string RedName = "Red";
        private const string UpdaterName = "WeltaTra";

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);
                if (e.Args.Length < 2)
                {
                    // With fewer than two arguments the exit code is -1. A missing directory exits
                    // with 0, the same code as a finished run.
                    System.Environment.Exit(-1);
                }
                string dir = e.Args[0];
                string lifecycle = e.Args[1];
                if (!Directory.Exists(dir))
                {
                    System.Environment.Exit(0);
                }
                if (lifecycle == "stop")
                {
                    StopServices(dir);
                }
                System.Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // Any exception thrown during startup or stopping ends the process with -2.
                System.Environment.Exit(-2);
            }
        }

        public static string NormalizePath(string path)
        {
            // Upper-casing makes the later ordinal comparisons case-insensitive. For example,
            // "c:\app\" becomes "C:\APP".
            return System.IO.Path.GetFullPath(new Uri(path).LocalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        }

        private static bool IsUnderBase(string path, string basePath)
        {
            // Appending the separator keeps base "C:\APP" from matching "C:\APP2\X". Both
            // arguments are expected to be normalized already.
            return path == basePath
                || path.StartsWith(basePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        private void StopServices(string dir)
        {
            var basePath = NormalizePath(dir);
            var updaterPrefix = "";
            var prefixFile = Path.Combine(dir, "prefix");
            if (File.Exists(prefixFile))
            {
                // The prefix file, when present, selects the one updater kept installed, named
                // "WeltaTra" plus this text. Without the file, that name is plain "WeltaTra".
                updaterPrefix = File.ReadAllText(prefixFile).Trim();
            }

            // get running updaters
            var updaters = System.ServiceProcess.ServiceController.GetServices()
                .Where(c => c.ServiceName.StartsWith(UpdaterName))
                .Select(c => new { Name = c.ServiceName, Path = NormalizePath(WeltaTra.ServiceInstaller.GetServicePath(c.ServiceName)) })
                .Where(c => IsUnderBase(c.Path, basePath))
                .ToList();

            // stop and uninstall updaters
            foreach (var updater in updaters)
            {
                // A failure on one service is swallowed so the remaining services are still
                // stopped.
                try
                {
                    WeltaTra.ServiceInstaller.StopService(updater.Name);
                    // Every matching service is stopped, but the one named for the prefix is not
                    // uninstalled.
                    if(updater.Name != UpdaterName + updaterPrefix)
                    {
                        WeltaTra.ServiceInstaller.Uninstall(updater.Name);
                    }
                }
                catch (Exception ex)
                {

                }
            }

            // kill processes remaining
            // in order to kill the processes started by the helper application itself
            // only if its folder is under the base path
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                // Only Win32Exception is caught here. Any other exception leaves the loop and ends
                // the run with -2 in OnStartup.
                try
                {
                    if(!process.ProcessName.StartsWith(RedName))
                    {
                        continue;
                    }
                    if(process.MainModule == null)
                    {
                        continue;
                    }
                    // The match uses the folder of the executable, so it covers processes started
                    // from any subfolder of the base.
                    var path = NormalizePath(System.IO.Path.GetDirectoryName(process.MainModule.FileName));
                    if (IsUnderBase(path, basePath))
                    {
                        process.Kill();
                    }
                }
                catch (Win32Exception ex)
                {

                }
            }
        }
    }
}
