/*
 * Starts the newest installed version of an application. Subfolders of the launcher's own
 * directory with version-like names are collected and tried from highest to lowest until one
 * contains the entry-point executable, which is then started. The executable name is read from an
 * optional "entrypoint" file next to the launcher.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Launcher
{
    class Program
    {
        static void Main(string[] args)
        {
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            var versionDirs = Directory.GetDirectories(baseDir);

            List<Version> versions = new List<Version>();

            foreach (var dir in versionDirs)
            {
                var name = Path.GetFileName(dir);
                Version v;
                // Folders whose names don't parse as versions are ignored; because Version
                // compares numerically, "1.10" ranks above "1.9".
                if (Version.TryParse(name, out v))
                {
                    versions.Add(v);
                }
            }

            var entryPoint = GetEntryPoint(baseDir);

            while (true)
            {
                try
                {
                    if (versions.Count == 0)
                        Environment.FailFast("Не найдено ни одной рабочей версии приложения");

                    Version current = versions.Max();
                    // Removing each tried version lets the loop end, since an empty list
                    // terminates the process.
                    versions.Remove(current);

                    string exePath = Path.Combine(baseDir, current.ToString(), entryPoint + ".exe");
                    if (!File.Exists(exePath)) continue;
                    Process.Start(exePath);
                    break;
                }
                catch (Exception ex)
                {
                    // Four 200 ms beeps at these frequencies in hertz sound before termination.
                    note(494);
                    note(587);
                    note(523);
                    note(440);
                    Environment.FailFast("Возникла ошибка при выполнении приложения " + ex.Message + "\n" + ex.StackTrace, ex);
                    continue;
                }
            }
        }

        private static string GetEntryPoint(string baseDir)
        {
            var epPath = Path.Combine(baseDir, "entrypoint");
            var ep = File.Exists(epPath) ? File.ReadAllText(epPath).Trim() : "";
            // A missing, empty or whitespace-only file falls back to the default name.
            return ep.Length > 0 ? ep : "TalneDor";
        }

        /// <summary>
        /// x multiplies the 200 ms duration.
        /// </summary>
        static void note(int f, int x = 1)
        {
            Console.Beep(f, 200 * x);
        }
    }
}
