/*
 * Starts, configures and shuts down the desktop client. Application_Startup runs in a fixed order:
 * single-instance check, splash screen, settings migration and command-line parsing, logging and
 * localization setup, then the login window on its own STA thread. A successful login leads to
 * LoadMainWindow and ShowMainWindow, and ShutdownMode moves from explicit shutdown to closing with
 * the main window. The class also saves the connection state across system suspend and resume, and
 * CloseWindows winds the UI down ahead of an update.
 */
namespace DesktopClient.View
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Diagnostics;
    using System.Globalization;
    using System.ServiceProcess;
    using System.Windows;
    using System.Windows.Input;
    using System.Threading;
    using Awesomium.Core;
    using Microsoft.Win32;
    using DesktopClient.Model;
    using DesktopClient.Properties;
    using DesktopClient.RemoteDiagnostics;

    /// <summary>
    /// Interaction logic for DesktopApplication.xaml
    /// </summary>
    public partial class DesktopApplication : Application
    {
        public System.Threading.Timer Timer;

        /// <summary>
        /// Set by the login callback to record whether login succeeded, for example
        /// "[DesktopApplication] Logged with False".
        /// </summary>
        public static string Status { get; set; }

        public static DesktopApplication Current
        {
            get
            {
                return Application.Current as DesktopApplication;
            }
        }

        private SplashScreen _splashScreen;
        /// <summary>
        /// Taken at the top of Application_Startup, before the single-instance check.
        /// </summary>
        public static DateTime StartupTime;

		/// <summary>
		/// True when the process was launched with the exact argument "/autorun". It is separate
		/// from the "auto" argument, which ParseStartupParameters handles.
		/// </summary>
		public static bool IsStartedAutomatically { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "/");

				StartupTime = DateTime.Now;

                // When the instance check fails, startup ends here, before the splash screen or
                // any settings are touched.
                if (!App.CheckExistingInstance()) return;

                // Show splash screen first
                _splashScreen = new SplashScreen("Media/Images/splashscreen.png");
                // WPF's Show(autoClose: true, topMost: false) closes the splash on its own once
                // the application finishes loading, and the image is not kept above other windows.
                _splashScreen.Show(true, false);

                App.ValidateSettings();
                // A stored version that differs from the running assembly means settings from a
                // previous install may exist, so they are carried over and the version is stamped
                // once. NeedsUpgrade is cleared too, so the block below does not copy them again.
                if (App.Settings.Version != System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString())
                {
                    App.Settings.Upgrade();
                    App.Settings.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    App.Settings.NeedsUpgrade = false;
                    App.Settings.Save();
                }
                App.PerformanceAdjuster.Adjust();
                App.WhiteLabel.Load();
                ParseStartupParameters(e.Args);

                // Do initial connection to remote diagnostics network
                App.Miscalenious.Async(RestoreRemoteDiagnostics);

                // Try to connect to default server
                App.Connection.Initialize();

                // Initialize log as early as possible, so we can catch exceptions at start.
                Gibraltar.Agent.Log.Initializing += ExceptionManager.ConfigureGibraltar;
                ExceptionManager.ConnectExceptionHandlers();
                App.Miscalenious.Async(() => Gibraltar.Agent.Log.StartSession("App started"), name: "Log initializer");

                Thread.CurrentThread.Name = "Main";

                // These static helpers are wired before SetLanguage and the login window, which
                // both depend on GetString for localized text.
                GetSetting.Settings = App.Settings;
                GetString.ResourceManager = Strings.ResourceManager;
                GetString.ErrorHandler = key => Log.Warning("Localization", "String lookup failed", "String : {0}", key);

                // Read after ParseStartupParameters; "/autorun" matches none of that method's
                // prefixes, so it only sets this flag.
                DesktopApplication.IsStartedAutomatically = e.Args.Contains("/autorun");
                App.UpdateAutorun();

                App.Settings.Version = App.Version.ToString();

				// A downloaded update that is still on disk takes priority: the updater is
				// launched and the rest of startup, including the login window, is skipped.
				if (App.Settings.UpdateDownloaded && File.Exists(App.Settings.UpdateFile))
				{
					Updater.StartUpdater(App.Settings.UpdateFile);
					return;
				}
				// Restore old settings if needed after update.
				if (App.Settings.NeedsUpgrade)
				{
					Log.Information("Upgrading settings");
					App.Settings.Upgrade();
					App.Settings.Save();
				}


				// Holding Shift during launch turns off automatic login for this and later runs,
				// because the setting is saved afterwards.
				if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) App.Settings.LoginAutomatically = false;

				// Сортировка визиторов всегда включена
				App.Settings.SortingEnabled = true;

				// The UI culture must be set before the browser and login window are created so
				// their strings load in the right language.
				SetLanguage();
				App.Browser.InitializeWebbrowser();

				System.Windows.Forms.Application.EnableVisualStyles();
				// Explicit shutdown keeps the process alive while the splash closes and the login
				// window runs on another thread; ShowMainWindow switches this to
				// OnMainWindowClose.
				this.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

				// These ServicePointManager settings apply to HTTP connections opened after this
				// point. Small packets are sent without Nagle batching, and request bodies go out
				// without waiting for a 100-Continue reply.
				System.Net.ServicePointManager.UseNagleAlgorithm = false;
				System.Net.ServicePointManager.Expect100Continue = false;

				if (string.IsNullOrEmpty(App.Settings.Theme))
					App.Settings.Theme = App.WhiteLabel.Theme;

				Visitor.Initialize();
				App.BusinessLog.Initialize();
				App.Hotkeys.Load();

				App.Visitors.LocalCache.List.Start();

				ShowLoginWindow();

				App.Miscalenious.DoOnUIThreadAsync(StartUpdater);
                App.Miscalenious.DoOnUIThreadAsync(App.Settings.Save);

				App.RealtimeStatistics.Initialize();

				// Startup macros run in the background after a 3000 ms delay, giving the login
				// window time to appear first.
				App.Miscalenious.Async(App.Console.ExcuteStartupMacros, name: "Execute startup macros", delay: 3000);

				HookSystemSessionChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error at startup: " + ex);

                try
                {
					// Creating an event source needs administrative rights. If that or the write
					// fails, the catch below still shows the original exception.
					if (!EventLog.SourceExists(App.WhiteLabel.Executable)) EventLog.CreateEventSource(App.WhiteLabel.Executable, "Application");
					var log = new EventLog { Source = App.WhiteLabel.Executable };
                    log.WriteEntry(string.Format("Crash at startup: " + ex), EventLogEntryType.Error);
                }
                catch (Exception inner)
                {
                    // В любом случае выводим исключение.
                    ExceptionManager.Show(ex);
                }
            }
        }

        private static void SetLanguage()
        {
            // The installer path is read from the registry only when no language has been chosen
            // yet. Once a language is set, it is kept.
            if (string.IsNullOrEmpty(App.Settings.Language))
            {
                try
                {
                    const string TalnedorInstallKey = @"Software\TalneDor";
                    var talnedorRegistryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TalnedorInstallKey);
                    if (talnedorRegistryKey == null) throw new Exception("Registry key HKLM\\" + TalnedorInstallKey + " not found");
                    // Example: an InstallPath of "C:\Apps\Client.ru-RU.exe" becomes
                    // "Client.ru-RU". The last dot is at index 6, so pos is 7 and the substring is
                    // "ru-RU". With no dot, pos is 0 and the whole name is used. A missing value
                    // gives "", which falls back to "en-US".
                    var fileName = Path.GetFileNameWithoutExtension((string)talnedorRegistryKey.GetValue("InstallPath")) ?? "";
                    var pos = fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase) + 1;
                    var language = fileName.Substring(pos);
                    // Only ru-RU and en-US are accepted. Any other suffix becomes en-US.
                    App.Settings.Language = new[] {"ru-RU", "en-US"}.FirstOrDefault(c => c == language) ?? "en-US";
                    talnedorRegistryKey.Close();
                }
                catch (Exception ex)
                {
                    // On failure the language setting stays as it was. If it is still empty, the
                    // CultureInfo below becomes the invariant culture.
                    Log.Error(ex, "DesktopApplication", "Cannot set language", "");
                }
            }
            Thread.CurrentThread.CurrentUICulture = GetString.Culture = new CultureInfo(App.Settings.Language);
        }

        private void RestoreRemoteDiagnostics()
        {
            // The remote diagnostics connection is made only when the setting is on. The
            // "remotehelp" argument turns it on, and because parsing runs before this is queued,
            // the argument takes effect on the same launch.
            if (!App.Settings.ConnectToRemoteDiagnostic) return;
            App.InitializeRemoteDiagnostics();
            RemoteDiagnosticsHelper.Connection.Connect();
        }

        private static void HookSystemSessionChanged()
        {
            // Captured by the handler below, so the state from the last suspend survives until
            // resume.
            OnlineState? state = null;

            SystemEvents.PowerModeChanged += (s, e) =>
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    // The state is saved before going offline, because GoOffline would otherwise
                    // overwrite the state that resume needs to restore.
                    state = DesktopClient.Model.App.Connection.State;
                    DesktopClient.Model.App.Connection.GoOffline(true);
                    Log.Warning("", "[Suspend] Going offline", "");
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    Log.Warning("", "[Resume] Restoring " + state, "");
                    // A resume with no earlier suspend has nothing to restore.
                    if(state == null) return;
                    // Dnd maps to extended away. Any state without a case here, such as offline,
                    // is left offline after resume.
                    switch (state.Value)
                    {
                        case OnlineState.Online:
                            DesktopClient.Model.App.Connection.GoOnline();
                            break;
                        case OnlineState.Dnd:
                            DesktopClient.Model.App.Connection.GoExtendedAway();
                            break;
                        case OnlineState.Away:
                            DesktopClient.Model.App.Connection.GoAway();
                            break;
                    }
                }
            };
        }

        private void ParseStartupParameters(string[] args)
        {
            // Reset first, so first-chance exception logging is on only when this launch passes an
            // "exception" argument.
            ExceptionManager.LogFirstChangeException = false;

            if (args == null || args.Any() == false) return;
            foreach (string arg in args)
            {
                switch (arg)
                {

                    case "auto":
                        App.Settings.LoginAutomatically = true;
                        break;

                    default:
                        // Values are taken after the prefix, for example "login=user1" stores
                        // "user1". Later arguments overwrite earlier ones with the same prefix.
                        if (arg.StartsWith("login="))
                        {
                            App.Settings.LastLogin = arg.Substring("login=".Length);
                        }
                        else if (arg.StartsWith("password="))
                        {
                            App.Settings.LastPassword = arg.Substring("password=".Length);
                        }
                        else if (arg.StartsWith("server="))
                        {
                            App.Settings.LoginServer = arg.Substring("server=".Length);
                        }
                        else if (arg.StartsWith("quicklogin"))
                        {
                            App.Connection.EnableQuickLogin = true;
                        }
                        else if (arg.StartsWith("log="))
                        {
                            Log.LogToFile(arg.Substring("log=".Length));
                        }
                        else if (arg.StartsWith("diagnostics"))
                        {
                            App.Debug.RemoteDiagnosticsAccessCodeGenerator = true;
                        }
                        else if (arg.StartsWith("remotehelp"))
                        {
                            App.Settings.ConnectToRemoteDiagnostic = true;
                        }
                        else if (arg.StartsWith("exception"))
                        {
                            ExceptionManager.LogFirstChangeException = true;
                        }
                        else if (arg.StartsWith("jsdebugger="))
                        {
                            int port;
                            // A port that does not parse, such as "jsdebugger=abc", is ignored and
                            // the debugger setting is left unchanged.
                            if(int.TryParse(arg.Substring("jsdebugger=".Length), out port))
                                App.Browser.JavascriptDebugger = port;
                        }


                        break;
                }
            }
        }

        private void StartUpdater()
        {
            // Запускаем сервис, если он не запущен
            try
            {
                var updaterController = new ServiceController(WeltaTra.UpdateConfig.UpdaterServiceName);
                // The service is started only when fully stopped. Running or pending states are
                // left alone.
                if (updaterController.Status == ServiceControllerStatus.Stopped)
                {
                    updaterController.Start();
                }

                // Usage is recorded whether or not the service had to be started, but not when the
                // controller throws.
                App.BusinessLog.NewUpdaterLaunched.RegisterUsage();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "DesktopApplication", "Cannot start updater");
            }
        } 

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            App.Exit();
            Log.Warning("App exited");
        }

        public void ShowLoginWindow()
        {
            // Culture is per thread, so it is set here for the calling thread and again inside the
            // login thread.
            if (App.Settings.Language.Length > 0) Thread.CurrentThread.CurrentUICulture = GetString.Culture = new CultureInfo(App.Settings.Language);

            var thread = new Thread(() =>
                                        {
                                            try
                                            {
                                                // A missing or unreadable language would throw in
                                                // the CultureInfo constructor. The catch below
                                                // reports it instead of ending the thread.
                                                if (App.Settings.Language.Length > 0) Thread.CurrentThread.CurrentUICulture = GetString.Culture = new CultureInfo(App.Settings.Language);
                                                LoginWindow.Show(callback: logged =>
                                                {
                                                    Status = "[DesktopApplication] Logged with " + logged;
                                                    if (!logged)
                                                    {
                                                        // A failed or cancelled login ends the application
                                                        // from the login thread.
                                                        App.Exit();
                                                        return;
                                                    }

                                                    // Blocks the login thread until the main window
                                                    // signals it is initialized, so ShowMainWindow never
                                                    // runs against a window still being built.
                                                    App.UI.MainWindowInitialized.WaitOne();
                                                    DispatcherHelper.Dispatch(ShowMainWindow);
                                                }, activated: LoadMainWindow, onShown: CloseSplashScreen);
                                            }
                                            catch (Exception ex)
                                            {
                                                ExceptionManager.Show(ex);
                                            }
                                            // Runs a message loop for this thread so the login
                                            // window, its callbacks and timers created on it keep
                                            // working.
                                            System.Windows.Threading.Dispatcher.Run();
                                        })
                                    {
                                        // As a background thread it does not keep the process
                                        // alive after the application shuts down.
                                        IsBackground = true,
                                        Name = "Login thread"
                                    };

            // WPF windows require a single-threaded apartment, and the state must be set before
            // Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private void CloseSplashScreen()
        {
            // Does nothing when no splash screen was created.
            if (_splashScreen == null) return;
            // The timer runs on the dispatcher of the calling thread, and its first tick arrives
            // one second after the login window reports it is shown.
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, System.Windows.Threading.Dispatcher.CurrentDispatcher)
                    {
                        Interval = TimeSpan.FromSeconds(1)
                    };
            timer.Tick += (param0, param1) =>
                    {
                        // Stopped on the first tick, so the field is cleared only once.
                        timer.Stop();
                        App.Miscalenious.Async(() => _splashScreen = null);
                    };
            timer.Start();
        }

        public void LoadMainWindow()
        {
            App.Miscalenious.DoOnce(() =>
                {
                    Log.Information("DesktopApplication", "Loading main window");
                    // Starts periodic update checks every six hours, with one check right away.
                    Updater.CheckUpdateEveryPeriod(TimeSpan.FromHours(6), immediateCheck: true);
                    // Main window creation is queued at SystemIdle priority, so it waits until
                    // other queued UI work is done.
                    App.Miscalenious.DoOnUIThreadAsync(DesktopClient.View.MainWindow.Create, System.Windows.Threading.DispatcherPriority.SystemIdle);
                }, "LoadMainWindow");
        }
        public void ShowMainWindow()
        {
            App.UI.RefreshTitle();
            if (IsStartedAutomatically && App.Settings.MinimizeToTray)
            {
                
            }
            App.UI.ShowMainWindow();
            App.Miscalenious.DoOnUIThreadAsync(App.QuickResponses.Initialize);
            // From here, closing the main window ends the application.
            ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
        }

        public void CloseWindows()
        {
            // Error dialogs are suppressed so that failures during teardown do not block the
            // update.
            ExceptionDialog.IgnoreErrors = true;

            try
            {
                // A failure while closing the session does not stop the windows from being closed
                // below.
                App.Connection.CloseSessionIfAny(true);
            }
            catch
            {
                // ignored
            }

            try
            {
                // Switched back to explicit shutdown, so hiding the main window does not exit the
                // process.
                Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                LoginWindow.CloseIfOpen();
                App.UI.UpdateInProgress = true;
                if (App.UI.MainWindow != null)
                    App.UI.MainWindow.Hide();
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "DesktopApplication", "Error while closing windows before critical update");
            }
        }
    }
}
