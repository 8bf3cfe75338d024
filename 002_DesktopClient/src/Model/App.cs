using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using DesktopClient.Logic;
using DesktopClient.Logic.BusinessLogging;
using DesktopClient.View;
using DesktopClient.Views.Controls;
using DesktopClient.XMPP;
using Microsoft.Win32;

namespace DesktopClient.Model
{
    /// <summary>
    /// The hub of the client: every helper is reached through it. The helpers that have their own
    /// Instance are handed on; the others are created on first use.
    /// </summary>
    public static class App
    {
        private static readonly Lazy<WhiteLabel> WhiteLabelInstance = new Lazy<WhiteLabel>(() => new WhiteLabel());
        private static readonly Lazy<UIHelper> UIInstance = new Lazy<UIHelper>(() => new UIHelper());
        private static readonly Lazy<VisitorHelper> VisitorsInstance = new Lazy<VisitorHelper>(() => new VisitorHelper());
        private static readonly Lazy<RouterHelper> RouterInstance = new Lazy<RouterHelper>(() => new RouterHelper());
        private static readonly Lazy<Permissions> PermissionsInstance = new Lazy<Permissions>(() => new Permissions());
        private static readonly Lazy<BanHelper> BanInstance = new Lazy<BanHelper>(() => new BanHelper());
        private static readonly Lazy<ConsoleHelper> ConsoleInstance = new Lazy<ConsoleHelper>(() => new ConsoleHelper());
        private static readonly Lazy<BusinessLogHelper> BusinessLogInstance = new Lazy<BusinessLogHelper>(() => new BusinessLogHelper());
        private static readonly Lazy<BannersHelper> BannersInstance = new Lazy<BannersHelper>(() => new BannersHelper());
        private static readonly Lazy<RealtimeStatisticsHelper> RealtimeStatisticsInstance = new Lazy<RealtimeStatisticsHelper>(() => new RealtimeStatisticsHelper());

        private static readonly object ExitLock = new object();
        private static Mutex _instanceMutex;
        private static Dictionary<string, string> _passwords;

        public static Properties.Settings Settings { get { return Properties.Settings.Default; } }
        public static WhiteLabel WhiteLabel { get { return WhiteLabelInstance.Value; } }
        public static UIHelper UI { get { return UIInstance.Value; } }
        public static VisitorHelper Visitors { get { return VisitorsInstance.Value; } }
        public static RouterHelper Router { get { return RouterInstance.Value; } }
        public static Permissions Permissions { get { return PermissionsInstance.Value; } }
        public static BanHelper Ban { get { return BanInstance.Value; } }
        public static ConsoleHelper Console { get { return ConsoleInstance.Value; } }
        public static BusinessLogHelper BusinessLog { get { return BusinessLogInstance.Value; } }
        public static BannersHelper Banners { get { return BannersInstance.Value; } }
        public static RealtimeStatisticsHelper RealtimeStatistics { get { return RealtimeStatisticsInstance.Value; } }

        public static MiscaleniousFunctionsHelper Miscalenious { get { return MiscaleniousFunctionsHelper.Instance; } }
        public static DebugHelper Debug { get { return DebugHelper.Instance; } }
        public static QuickResponseHelper QuickResponses { get { return QuickResponseHelper.Instance; } }
        public static HotkeyHelper Hotkeys { get { return HotkeyHelper.Instance; } }
        public static FeatureHelper Features { get { return FeatureHelper.Instance; } }
        public static SerializationHelper Serialization { get { return SerializationHelper.Instance; } }
        public static NotificationHelper Notifications { get { return NotificationHelper.Instance; } }
        public static InterceptorHelper Interceptor { get { return InterceptorHelper.Instance; } }
        public static PluginHelper Plugins { get { return PluginHelper.Instance; } }
        public static ChatHelper Chat { get { return ChatHelper.Instance; } }
        public static ConnectionHelper Connection { get { return ConnectionHelper.Instance; } }
        public static XMPPLayer Provider { get { return XMPPLayer.Instance; } }
        public static OperatorHelper Operators { get { return OperatorHelper.Instance; } }
        public static SupervisingHelper Supervising { get { return SupervisingHelper.Instance; } }
        public static MessageDeliveryHelper MessageDelivery { get { return MessageDeliveryHelper.Instance; } }
        public static BrowserHelper Browser { get { return BrowserHelper.Instance; } }
        public static PerformanceFeatureAdjuster PerformanceAdjuster { get { return PerformanceFeatureAdjuster.Instance; } }
        public static DeadLockChecker DeadLockChecker { get { return DeadLockChecker.Instance; } }

        public static Version Version { get { return typeof(App).Assembly.GetName().Version; } }

        /// <summary>
        /// When the running executable was built (its file time); null when that cannot be read.
        /// </summary>
        public static DateTime? VersionDate
        {
            get
            {
                var location = typeof(App).Assembly.Location;
                if (string.IsNullOrEmpty(location) || !File.Exists(location)) return null;
                return File.GetLastWriteTime(location);
            }
        }

        /// <summary>
        /// The interface language, from Settings.Language ("ru-RU" or "en-US"); anything but
        /// Russian counts as English.
        /// </summary>
        public static SupportedLanguages Language
        {
            get { return (Settings.Language ?? "").StartsWith("ru") ? SupportedLanguages.ru : SupportedLanguages.en; }
        }

        /// <summary>
        /// Set once the first session after start-up has been initialized.
        /// </summary>
        public static bool LoggedIn { get; set; }

        /// <summary>
        /// Set when Exit starts; it stays set until the process ends.
        /// </summary>
        public static bool Exiting { get; private set; }

        public static bool IsDesignMode
        {
            get { return DesignerProperties.GetIsInDesignMode(new DependencyObject()); }
        }

        public static bool IsThemeChangeInProgress { get; set; }

        /// <summary>
        /// Remembered passwords by login, kept in Settings.Passwords.
        /// </summary>
        public static Dictionary<string, string> Passwords
        {
            get
            {
                return _passwords ?? (_passwords = Serialization.Deserialize(Settings.Passwords, new Dictionary<string, string>()));
            }
        }

        public static void SavePasswords()
        {
            Settings.Passwords = Serialization.Serialize(Passwords);
            Settings.Save();
        }

        /// <summary>
        /// Only the first instance of the client continues. A later one, while the setting
        /// OneInstance is on, waits a few seconds for the first to end (as it does on Restart),
        /// then shuts itself down and returns false. Settings are read only when another
        /// instance is running.
        /// </summary>
        public static bool CheckExistingInstance()
        {
            _instanceMutex = new Mutex(false, @"Local\" + typeof(App).Assembly.GetName().Name);
            try
            {
                if (_instanceMutex.WaitOne(0)) return true;
                if (!Settings.OneInstance) return true;
                if (_instanceMutex.WaitOne(TimeSpan.FromSeconds(5))) return true;
            }
            catch (AbandonedMutexException)
            {
                // The other instance ended without releasing it; this one now owns it.
                return true;
            }

            Log.Warning("App", "Another instance is running, exiting");
            Application.Current.Shutdown();
            return false;
        }

        /// <summary>
        /// A damaged user settings file would make every read of the settings throw: it is
        /// deleted, so the settings start over from their defaults.
        /// </summary>
        public static void ValidateSettings()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException ex)
            {
                Log.Error(ex, "App", "User settings are damaged, deleting " + ex.Filename);
                if (File.Exists(ex.Filename)) File.Delete(ex.Filename);
                Settings.Reload();
            }
        }

        /// <summary>
        /// From now on every log message is also sent to remote diagnostics while it is connected.
        /// </summary>
        public static void InitializeRemoteDiagnostics()
        {
            Log.SendToRemoteDiagnostics = true;
        }

        /// <summary>
        /// Start with Windows: while Settings.Autorun is on, the current user's Run key starts this
        /// executable with /autorun (DesktopApplication.IsStartedAutomatically); otherwise the entry
        /// is removed. Start-up runs it too, so the entry follows the exe into a new version folder.
        /// </summary>
        public static void UpdateAutorun()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (Settings.Autorun)
                        key.SetValue(WhiteLabel.Executable, "\"" + Assembly.GetEntryAssembly().Location + "\" /autorun");
                    else if (key.GetValue(WhiteLabel.Executable) != null)
                        key.DeleteValue(WhiteLabel.Executable);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "App", "Cannot update the start-with-Windows entry");
            }
        }

        /// <summary>
        /// Ends the client once: closes the XMPP session, saves the settings and shuts the
        /// application down on its own thread. With wait, the call returns after the shutdown has
        /// run; without it, the shutdown is only queued, so the caller can go on. Later calls do
        /// nothing.
        /// </summary>
        public static void Exit(bool wait = true)
        {
            lock (ExitLock)
            {
                if (Exiting) return;
                Exiting = true;
            }

            Log.Warning("App", "Exiting");
            try
            {
                Connection.CloseSessionIfAny();
                Settings.Save();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "App", "Error while exiting");
            }

            var application = Application.Current;
            if (application == null) return;
            Action shutdown = () => application.Shutdown();
            if (wait)
                application.Dispatcher.Invoke(shutdown);
            else
                application.Dispatcher.BeginInvoke(shutdown);
        }

        /// <summary>
        /// Starts a new instance of the client, then exits this one.
        /// </summary>
        public static void Restart()
        {
            Log.Warning("App", "Restarting");
            Process.Start(Assembly.GetEntryAssembly().Location);
            Exit();
        }

        /// <summary>
        /// Goes offline and restarts to the login window; automatic login is turned off, so the
        /// window waits for the user.
        /// </summary>
        public static void Logout()
        {
            Settings.LoginAutomatically = false;
            Settings.Save();
            Connection.GoOffline();
            Restart();
        }
    }
}
