using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.ViewModel.Visitors;
using IronPython.Runtime.Types;
using Xunit;

namespace TalneDor.Tests
{
    /// <summary>
    /// Runs code in a new application domain, where the client's singletons (App.Settings,
    /// App.WhiteLabel, App.Hotkeys, App.Console, the Log file...) start fresh and are dropped with
    /// the domain. The body captures nothing: it gets its input as an argument and returns
    /// something serializable. Assemblies the domain's own folder lacks come from the test folder.
    /// </summary>
    public sealed class Isolated : MarshalByRefObject
    {
        /// <summary>Mono fails now and then when two threads create domains at the same time.</summary>
        private static readonly object DomainLock = new object();

        public Isolated()
        {
            var bin = (string)AppDomain.CurrentDomain.GetData("bin");
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var path = Path.Combine(bin, new AssemblyName(e.Name).Name);
                return File.Exists(path + ".dll") ? Assembly.LoadFrom(path + ".dll") : File.Exists(path + ".exe") ? Assembly.LoadFrom(path + ".exe") : null;
            };
        }

        /// <summary>
        /// Mono keeps the user settings of a domain under its name: a test that saves settings
        /// gives its domains a name of their own.
        /// </summary>
        public static TResult Run<TResult>(Func<string, TResult> body, string input = null, string applicationBase = null, string name = "isolated")
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            AppDomain domain;
            lock (DomainLock)
                domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = applicationBase ?? bin });
            try
            {
                domain.SetData("bin", bin);
                var runner = (Isolated)domain.CreateInstanceFromAndUnwrap(typeof(Isolated).Assembly.Location, typeof(Isolated).FullName);
                return (TResult)runner.Invoke(body, input);
            }
            finally
            {
                lock (DomainLock)
                    AppDomain.Unload(domain);
            }
        }

        public object Invoke(Delegate body, string input)
        {
            return body.DynamicInvoke(input);
        }
    }

    /// <summary>
    /// Start-up: the settings it reads and stores, and the brand WhiteLabel.Load
    /// takes from the install folder and update.config. It shares its collection with the other
    /// tests that set the XDG_* variables, so none of them runs beside it.
    /// </summary>
    [Collection("AllUsersProfile")]
    public class ClientStartupTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "clientlogic-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void SettingsStartAsStartupExpectsAndKeepWhatItStores()
        {
            var previous = new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" }.Select(Environment.GetEnvironmentVariable).ToArray();
            try
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));

                var name = "settings-" + Guid.NewGuid().ToString("N");
                var first = Isolated.Run(x =>
                {
                    var settings = App.Settings;
                    var defaults = string.Join("|", settings.Version, settings.NeedsUpgrade, settings.Language, settings.Theme, settings.UpdateDownloaded,
                        settings.LoginAutomatically, Enum.Parse(typeof(VisitorTemplates), settings.VisitorListMode),
                        Enum.Parse(typeof(VisitorSortColumns), settings.SortColumn), (OnlineState)settings.AwayState, App.Language);

                    // What start-up does on a first run (DesktopApplication.Application_Startup).
                    var saving = 0;
                    settings.Saving += (s, e) => saving++;
                    settings.Upgrade();
                    settings.Version = "4.1.2.0";
                    settings.NeedsUpgrade = false;
                    settings.LastLogin = "operator@127.0.0.1";
                    settings.LoginList = new StringCollection { "operator@127.0.0.1", "second" };
                    settings.Save();
                    return defaults + "|saving " + saving;
                }, null, null, name);
                // A first start upgrades (no version), detects the language, takes the brand's theme,
                // and its stored list mode, sort column and away state parse.
                Assert.Equal("|True|||False|False|Detailed|TimeOnSite|Online|en|saving 1", first);
                Assert.NotEmpty(Directory.GetFiles(_root, "user.config", SearchOption.AllDirectories));

                var second = Isolated.Run(x => string.Join("|", App.Settings.Version, App.Settings.NeedsUpgrade, App.Settings.LastLogin,
                    string.Join(",", App.Settings.LoginList.Cast<string>())), null, null, name);
                Assert.Equal("4.1.2.0|False|operator@127.0.0.1|operator@127.0.0.1,second", second);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous[0]);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous[1]);
            }
        }

        [Fact]
        public void WhiteLabelTakesNameFromEntrypointAndChannelFromUpdateConfig()
        {
            // An install as the launcher starts it: base/entrypoint, base/4.1.2/ with the program.
            // It runs as a process of its own: Mono would hand a domain the WeltaTra loaded here.
            var program = Directory.CreateDirectory(Path.Combine(_root, "base", "4.1.2")).FullName;
            foreach (var file in new[] { "TalneDor.exe", "WeltaTra.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(program, file));
            File.WriteAllText(Path.Combine(_root, "base", "entrypoint"), "Acme\n");
            Directory.CreateDirectory(Path.Combine(_root, "allusers", "Acme"));
            File.WriteAllText(Path.Combine(_root, "allusers", "Acme", "update.config"), "{\"Channel\":\"beta\"}");

            var options = new CompilerParameters(new[] { Path.Combine(program, "TalneDor.exe") }, Path.Combine(program, "load.exe")) { GenerateExecutable = true };
            using (var provider = CodeDomProvider.CreateProvider("CSharp"))
                Assert.False(provider.CompileAssemblyFromSource(options, "class P { static void Main() { var w = new DesktopClient.Model.WhiteLabel(); w.Load(); "
                    + "System.Console.Write(w.Executable + \"|\" + w.Title + \"|\" + w.Channel + \"|\" + w.IsChannelLocked); } }").Errors.HasErrors);

            Func<string, string> load = allUsersProfile =>
            {
                var info = new ProcessStartInfo("mono", "\"" + Path.Combine(program, "load.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                info.EnvironmentVariables["AllUsersProfile"] = allUsersProfile;
                // Mono writes its warnings about the WPF attributes before the result.
                using (var process = Process.Start(info))
                    return process.StandardOutput.ReadToEnd().Split('\n').Last();
            };
            Assert.Equal("Acme|Acme|beta|False", load(Path.Combine(_root, "allusers")));
            // No readable update.config: the default channel.
            Assert.Equal("Acme|Acme|release|False", load(Path.Combine(_root, "nowhere")));
        }
    }

    /// <summary>
    /// The client's logic that loads without WPF: log, features by licence, hotkeys,
    /// quick-response change detection, string resources. Not reachable under Mono: FeatureHelper.Update
    /// (GridLength), GetString.Get (DesignerProperties), QuickResponseHelper (Brush fields), the
    /// DataContract save of hotkeys, HotkeyHelper.GetActionParameters and the time measurers' Finish.
    /// </summary>
    public class ClientLogicTests
    {
        private class FreshFeatures : FeatureHelper
        {
        }

        /// <summary>A hotkey from its display text, e.g. "Ctrl+Alt+W" (the tests have no WindowsBase reference for Key).</summary>
        private static Hotkey Keys(string text)
        {
            var parts = text.Split('+');
            var key = Enum.Parse(typeof(Hotkey).GetProperty("Key").PropertyType, parts.Last());
            return (Hotkey)Activator.CreateInstance(typeof(Hotkey), key, parts.Contains("Ctrl"), parts.Contains("Alt"), parts.Contains("Shift"));
        }

        /// <summary>The string resources of TalneDor.exe (culture null) or of its satellite.</summary>
        private static Dictionary<string, string> ReadStrings(string culture)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var assembly = culture == null ? typeof(App).Assembly : Assembly.LoadFile(Path.Combine(bin, culture, "TalneDor.resources.dll"));
            var name = "DesktopClient.Properties.Strings" + (culture == null ? "" : "." + culture) + ".resources";
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream(name)))
                return reader.Cast<DictionaryEntry>().ToDictionary(c => (string)c.Key, c => (string)c.Value);
        }

        private static string Enabled(FeatureHelper features)
        {
            return string.Join(",", typeof(FeatureHelper).GetProperties()
                .Where(c => typeof(BaseFeature).IsAssignableFrom(c.PropertyType) && ((BaseFeature)c.GetValue(features)).IsEnabled)
                .Select(c => c.Name));
        }

        [Fact]
        public void LogWritesEveryFormToTheLogFile()
        {
            var text = Isolated.Run(file =>
            {
                Log.LogToFile(file);
                Log.Information("Cat1", "Caption1", "value {0} of {1}", 42, "x");
                Log.Warning("single caption");
                Log.Error(new InvalidOperationException("boom"), "Cat2");
                Log.Critical(new TimeoutException("late"), "Cat3", "Caption3", "after {0}s", 5);
                Log.Verbose("Cat4", "Caption4", "broken {0", 1);
                var written = File.ReadAllText(file);
                File.Delete(file);
                return written;
            }, Path.Combine(Path.GetTempPath(), "clientlog-" + Guid.NewGuid().ToString("N") + ".txt"));

            // One line per message after its time stamp; exception texts follow on lines of their own.
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None).Where(c => Regex.IsMatch(c, @"^\d{4}-")).Select(c => c.Substring(24)).ToList();
            Assert.Equal(new[]
            {
                "Information\tCat1\tCaption1\tvalue 42 of x",
                "Warning\t\tsingle caption\t",
                "Error\tCat2\tboom\t",
                "Critical\tCat3\tCaption3\tafter 5s",
                "Verbose\tCat4\tCaption4\tbroken {0",
            }, lines);
            Assert.Contains("System.InvalidOperationException: boom", text);
            Assert.Contains("System.TimeoutException: late", text);
        }

        [Fact]
        public void NothingPaidIsOpenBeforeTheLicenceIsKnown()
        {
            var state = Isolated.Run(x => Enabled(App.Features) + "|" + App.Features.VisitorDetails.IsFieldEnabled("City") + "|"
                                          + App.Features.VisitorDetails.IsFieldEnabled("Name"));
            // TalneDor, the feature every licence leaves on outside RedConnect, starts on.
            Assert.Equal("TalneDor|False|True", state);
        }

        [Fact]
        public void FeaturesFollowTheLicenceLevel()
        {
            var features = new FreshFeatures();
            var all = "Cobrowse,Spellcheck,CustomFields,Skin,Redirect,Supervisor,Away,VisitorComment,VisitorTyping,VisitorDetails,Invitation,"
                      + "QuickResponse,FileTransfer,SeizeVisitor,OpenVisitorById,TalneDor,General";

            var changes = new List<string>();
            features.TalneDor.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            features.Pro();
            Assert.Equal(all, Enabled(features));
            features.Limited();
            Assert.Equal("TalneDor", Enabled(features));
            features.Payed();
            Assert.Equal(all.Replace("OpenVisitorById,", ""), Enabled(features));
            features.SwitchAll(false);
            Assert.Equal("", Enabled(features));
            features.WhiteLabel();
            Assert.Equal(all, Enabled(features));
            // TalneDor starts on: off and on again (Limited), then off (SwitchAll) and on (WhiteLabel).
            Assert.Equal(4, changes.Count);
        }

        [Fact]
        public void HotkeysLoadDefaultsAndKeepEachKeyOnOneAction()
        {
            var result = Isolated.Run(x =>
            {
                var hotkeys = App.Hotkeys;
                var actions = new[]
                {
                    HotkeyAction.OpenQuickResponsesList, HotkeyAction.EditLastMessage, HotkeyAction.GotoVisitorById,
                    HotkeyAction.OpenUnreadChatsList, HotkeyAction.CloseAllOfflineTabs, HotkeyAction.OpenClosedTab
                };
                Func<string> bindings = () => string.Join(",", actions.Select(c => hotkeys.Get(c).ToString()));

                var lines = new List<string>();
                App.Settings.Hotkeys = "";
                App.Settings.QuickResponseHotkey = false;
                hotkeys.Load();
                lines.Add(bindings());
                App.Settings.QuickResponseHotkey = true;
                hotkeys.Load();
                lines.Add(bindings());

                var changes = new List<string>();
                hotkeys.OnHotkeyChanged += (s, e) => changes.Add(e.Item.Item2 + "=" + e.Item.Item1);
                // Tab moves from the unread chats list to "go to visitor"; Ctrl+G is freed.
                hotkeys.SetHotKey(HotkeyAction.GotoVisitorById, Keys("Tab"));
                // Setting the key the action already has changes nothing and raises nothing.
                hotkeys.SetHotKey(HotkeyAction.GotoVisitorById.Action, "", Keys("Tab"));
                lines.Add(bindings() + "|" + hotkeys.GetHotkeyAction(Keys("Ctrl+G")).IsNone);
                hotkeys.SetHotKey(new HotkeyAction(HotkeyAction.RedirectToOperator.Action, "anna"), Keys("F2"));
                hotkeys.SetHotKey(new HotkeyAction(HotkeyAction.RedirectToOperator.Action, "boris"), Keys("F3"));
                hotkeys.ClearHotKey(new HotkeyAction(HotkeyAction.RedirectToOperator.Action, "anna"));
                hotkeys.ClearHotKey(HotkeyAction.EditLastMessage);
                lines.Add(bindings() + "|" + hotkeys.Get(new HotkeyAction(HotkeyAction.RedirectToOperator.Action, "boris")));
                lines.Add(string.Join(",", changes));
                return lines.ToArray();
            });

            Assert.Equal(new[]
            {
                "Up,Left,Ctrl+G,Tab,Ctrl+Alt+W,Ctrl+Shift+T",
                "Ctrl+Space,Up,Ctrl+G,Tab,Ctrl+Alt+W,Ctrl+Shift+T",
                "Ctrl+Space,Up,Tab,,Ctrl+Alt+W,Ctrl+Shift+T|True",
                "Ctrl+Space,,Tab,,Ctrl+Alt+W,Ctrl+Shift+T|F3",
                "goto_visitor_by_id=,open_list_of_unread_chats=,goto_visitor_by_id=Tab,redirect_to_operator(anna)=F2,"
                + "redirect_to_operator(boris)=F3,redirect_to_operator(anna)=,edit_last_message=",
            }, result);
        }

        [Fact]
        public void QuickResponseHashFollowsTextAndTags()
        {
            // Commit sends the responses whose hash changed since BeginTransaction.
            var tag = new QuickResponseTag { Label = "Greetings" };
            var response = new QuickResponse { Text = "Hello" };
            response.Tags.Add(tag);
            var hashes = new List<int> { response.GetHashCode() };
            response.UsageCounter = 3;
            hashes.Add(response.GetHashCode());
            response.Text = "Hello!";
            hashes.Add(response.GetHashCode());
            tag.Label = "Welcome";
            hashes.Add(response.GetHashCode());
            Assert.Equal(hashes[0], hashes[1]);
            Assert.Equal(3, hashes.Distinct().Count());
        }

        [Fact]
        public void StringResourcesHoldEveryKeyWithItsPlaceholdersInBothCultures()
        {
            var keys = typeof(App).Assembly.GetType("DesktopClient.Properties.Strings")
                .GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(c => c.PropertyType == typeof(string)).Select(c => c.Name).ToList();
            Assert.True(keys.Count > 400);
            var neutral = ReadStrings(null);
            var russian = ReadStrings("ru-RU");
            Func<string, string> placeholders = text => string.Join(",", Regex.Matches(text, @"\{\d+[^}]*\}").Cast<Match>().Select(c => c.Value).OrderBy(c => c));

            Assert.DoesNotContain(keys, c => !neutral.ContainsKey(c) || !russian.ContainsKey(c));
            Assert.DoesNotContain(keys, c => string.IsNullOrEmpty(russian[c]) && !string.IsNullOrEmpty(neutral[c]));
            Assert.DoesNotContain(keys, c => placeholders(neutral[c]) != placeholders(russian[c]));
            Assert.Contains(keys, c => placeholders(neutral[c]) != "");
        }
    }

    /// <summary>
    /// The script console and macros, each run in a fresh domain with its own engine.
    /// </summary>
    public class ClientScriptTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "clientmacros-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void ConsoleRunsScriptsAndInstallsPlugins()
        {
            var result = Isolated.Run(x =>
            {
                App.Console.Execute("App.Settings.Emails = 'operator@127.0.0.1'\nApp.Settings.LastLogin = ''\nprint('set')");
                App.Console.Execute("raise ValueError('bad macro')", true);
                // Installing a plugin again (the same script run twice) replaces its earlier instance.
                const string plugins = "class Greeter(BasePlugin):\n    def Execute(self): App.Settings.LastLogin += 'g'\n"
                                       + "    def Uninstall(self): App.Settings.LastLogin += 'u'\n"
                                       + "class Counter(BasePlugin):\n    def Execute(self): App.Settings.LastLogin += 'c'\n"
                                       + "Greeter().Install()\nCounter().Install()\n";
                App.Console.Execute(plugins);
                App.Console.Execute(plugins);
                return new[]
                {
                    App.Settings.Emails, App.Settings.LastLogin, App.Console.Output,
                    string.Join(",", App.Plugins.ActivePlugins.Select(c => PythonType.Get__name__(DynamicHelpers.GetPythonType(c))))
                };
            });

            Assert.Equal("operator@127.0.0.1", result[0]);
            Assert.Contains("set", result[2]);
            Assert.Contains("ValueError: bad macro", result[2]);
            Assert.Equal("gcugc", result[1]);
            Assert.Equal("Greeter,Counter", result[3]);
        }

        [Fact]
        public void StartupMacrosRunInNameOrder()
        {
            var macros = Directory.CreateDirectory(Path.Combine(_root, "Macros")).FullName;
            File.WriteAllText(Path.Combine(macros, "b.auto"), "__version__ = '1.2'\nraise ValueError('b failed')\n");
            File.WriteAllText(Path.Combine(macros, "c.auto"), "App.Settings.LastLogin += 'c'\n");
            File.WriteAllText(Path.Combine(macros, "a.auto"), "App.Settings.LastLogin = 'a'\n");
            File.WriteAllText(Path.Combine(macros, "notes.txt"), "App.Settings.LastLogin = 'txt'\n");

            var result = Isolated.Run(root =>
            {
                // Macros live in Documents\<Executable>\Macros; Mono keeps the Documents folder
                // (HOME) of the process, so a rooted Executable points the folder at the test's.
                App.WhiteLabel.Executable = root;
                App.Console.ExcuteStartupMacros();
                return new[]
                {
                    App.Settings.LastLogin, App.Console.Output,
                    string.Join(",", App.Plugins.GetInstalledPlugins().Select(c => c.Name + " " + c.Version))
                };
            }, _root);

            Assert.Equal("ac", result[0]);
            Assert.Contains("ValueError: b failed", result[1]);
            Assert.Equal("a 0.0,b 1.2,c 0.0", result[2]);
        }
    }
}
