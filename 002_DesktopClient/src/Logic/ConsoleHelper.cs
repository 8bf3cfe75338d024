using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopClient.Model;
using IronPython.Hosting;
using IronPython.Runtime.Types;
using Microsoft.Scripting.Hosting;

namespace DesktopClient.Logic
{
    /// <summary>
    /// The script console behind App.Console. Macros, plugins and typed commands run in Python
    /// on one engine and one scope, in which App and BasePlugin are already defined; the
    /// program's other types can be imported from their namespaces. What the runs print is kept,
    /// so the console window also shows the output of the startup macros.
    /// </summary>
    public class ConsoleHelper
    {
        private const string Separator = "--------------------------------------------------";

        private readonly object _lock = new object();
        private readonly StringBuilder _text = new StringBuilder();
        private ScriptEngine _engine;
        private ScriptScope _scope;
        private MemoryStream _output;

        /// <summary>
        /// Set by Show while the console window is open.
        /// </summary>
        private Action _activateWindow;
        private Action _refreshWindow;

        /// <summary>
        /// Everything the runs printed, errors included.
        /// </summary>
        public string Output
        {
            get
            {
                lock (_lock)
                {
                    return _text.ToString();
                }
            }
        }

        private void CreateEngine()
        {
            var engine = Python.CreateEngine();
            _output = new MemoryStream();
            engine.Runtime.IO.SetOutput(_output, Encoding.UTF8);
            engine.Runtime.IO.SetErrorOutput(_output, Encoding.UTF8);
            _scope = engine.CreateScope();
            _scope.SetVariable("App", DynamicHelpers.GetPythonTypeFromType(typeof(App)));
            _scope.SetVariable("BasePlugin", DynamicHelpers.GetPythonTypeFromType(typeof(BasePlugin)));
            _engine = engine;
            try
            {
                engine.Runtime.LoadAssembly(typeof(App).Assembly);
            }
            catch (Exception ex)
            {
                // App and BasePlugin are there all the same; only imports of other types fail.
                Log.Warning(ex, "ConsoleHelper", "Scripts cannot import the program's types");
            }
        }

        /// <summary>
        /// Runs a script; an error is written to the output and the log, not thrown. With
        /// addSepartor a separator line goes before the run's output.
        /// </summary>
        public void Execute(string script, bool addSepartor = false)
        {
            lock (_lock)
            {
                if (addSepartor)
                {
                    _text.AppendLine(Separator);
                }

                try
                {
                    if (_engine == null)
                    {
                        CreateEngine();
                    }
                    _engine.Execute(script, _scope);
                }
                catch (Exception ex)
                {
                    var error = _engine == null ? ex.ToString() : _engine.GetService<ExceptionOperations>().FormatException(ex);
                    _text.AppendLine(error);
                    Log.Warning(ex, "ConsoleHelper", "Script failed");
                }
                finally
                {
                    if (_output != null)
                    {
                        _text.Append(Encoding.UTF8.GetString(_output.ToArray()));
                        _output.SetLength(0);
                    }
                }
            }

            var refresh = _refreshWindow;
            if (refresh != null)
            {
                App.Miscalenious.DoOnUIThreadAsync(refresh);
            }
        }

        /// <summary>
        /// Runs the installed macros (the *.auto files the plugin manager lists) one after the
        /// other.
        /// </summary>
        public void ExcuteStartupMacros()
        {
            foreach (var plugin in App.Plugins.GetInstalledPlugins())
            {
                if (plugin.FilePath == null)
                {
                    continue;
                }

                Log.Information("ConsoleHelper", "Executing startup macro " + plugin.Name);
                try
                {
                    Execute(File.ReadAllText(plugin.FilePath), addSepartor: true);
                }
                catch (Exception ex)
                {
                    ExceptionManager.LogException(ex, "ConsoleHelper", "Cannot read macro " + plugin.FilePath);
                }
            }
        }

        /// <summary>
        /// Opens the console window, or brings it forward when it is open. Ctrl+Enter runs what
        /// is typed.
        /// </summary>
        public void Show()
        {
            if (_activateWindow != null)
            {
                _activateWindow();
                return;
            }

            var font = new FontFamily("Consolas");
            var output = new TextBox
                {
                    IsReadOnly = true,
                    FontFamily = font,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Text = Output
                };
            var input = new TextBox
                {
                    AcceptsReturn = true,
                    AcceptsTab = true,
                    FontFamily = font,
                    Height = 120,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
            input.PreviewKeyDown += (s, e) =>
                {
                    if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.Control)
                    {
                        return;
                    }
                    e.Handled = true;
                    var script = input.Text;
                    input.Clear();
                    Execute(script, addSepartor: true);
                };

            var panel = new DockPanel();
            DockPanel.SetDock(input, Dock.Bottom);
            panel.Children.Add(input);
            panel.Children.Add(output);

            var window = new Window
                {
                    Title = "Console",
                    Width = 700,
                    Height = 500,
                    Content = panel
                };
            _activateWindow = () => window.Activate();
            _refreshWindow = () =>
                {
                    output.Text = Output;
                    output.ScrollToEnd();
                };
            window.Closed += (s, e) =>
                {
                    _activateWindow = null;
                    _refreshWindow = null;
                };
            window.Show();
            output.ScrollToEnd();
            input.Focus();
        }
    }
}
