using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TalneDor.Tests
{
    /// <summary>
    /// The launcher run as its user runs it: the built TalneDorLauncher.exe, copied into an install
    /// folder with version folders beside it.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private readonly string _base = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));

        public LauncherTests()
        {
            Directory.CreateDirectory(_base);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalneDorLauncher.exe"), Path.Combine(_base, "TalneDorLauncher.exe"));
        }

        public void Dispose()
        {
            try { Directory.Delete(_base, true); } catch (IOException) { }
        }

        /// <summary>Builds a program that writes "started" into its own folder.</summary>
        private void AddProgram(string version, string name)
        {
            var dir = Directory.CreateDirectory(Path.Combine(_base, version)).FullName;
            var source = "class P { static void Main() { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"started\"), \"\"); } }";
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(dir, name + ".exe") };
            using (var provider = CodeDomProvider.CreateProvider("CSharp"))
            {
                var result = provider.CompileAssemblyFromSource(options, source);
                Assert.False(result.Errors.HasErrors);
            }
        }

        private int RunLauncher()
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(_base, "TalneDorLauncher.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private bool Started(string version)
        {
            var marker = Path.Combine(_base, version, "started");
            for (var i = 0; i < 600 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            return File.Exists(marker);
        }

        [Fact]
        public void StartsTheHighestVersionThatHoldsTheEntryPoint()
        {
            File.WriteAllText(Path.Combine(_base, "entrypoint"), "Client\r\n");
            AddProgram("1.9", "Client");
            AddProgram("1.10", "Client");
            AddProgram("2.0", "Other");
            Directory.CreateDirectory(Path.Combine(_base, "logs"));

            Assert.Equal(0, RunLauncher());
            Assert.True(Started("1.10"));
            Assert.False(File.Exists(Path.Combine(_base, "1.9", "started")));
            Assert.False(File.Exists(Path.Combine(_base, "2.0", "started")));
        }

        [Fact]
        public void AnEmptyEntrypointStartsTalneDor()
        {
            File.WriteAllText(Path.Combine(_base, "entrypoint"), "\r\n");
            AddProgram("1.0", "TalneDor");

            Assert.Equal(0, RunLauncher());
            Assert.True(Started("1.0"));
        }

        [Fact]
        public void FailsWhenNoVersionHoldsTheEntryPoint()
        {
            AddProgram("1.0", "Other");

            Assert.NotEqual(0, RunLauncher());
        }
    }
}
