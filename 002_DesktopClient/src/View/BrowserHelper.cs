/*
 * Sets up the embedded web browser engine once and holds the cobrowse preview state that views
 * bind to, shared through one static instance. InitializeWebbrowser builds the engine
 * configuration and reads JavascriptDebugger, so that property must be set before the first call.
 * SetPreviewCobrowse and ClearPreviewCobrowse swap the preview element and raise
 * PreviewWebChanged. PreviewVisible raises PropertyChanged only when its value actually changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Awesomium.Core;

namespace DesktopClient.View
{
    public class BrowserHelper : INotifyPropertyChanged
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance.
        /// </summary>
        public static readonly BrowserHelper Instance = new BrowserHelper();

        private BrowserHelper()
        {
        }

        public void InitializeWebbrowser()
        {
            // Once the engine is initialized, later calls return here, and settings such as a
            // changed JavascriptDebugger are ignored.
            if (WebCore.IsInitialized) return;

            Log.Information("BrowserHelper", "Initializing web browser", "");

            var rhDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalneDor");
            var logDir = Path.Combine(rhDir, "Awesomium");

            Directory.CreateDirectory(rhDir);
            Directory.CreateDirectory(logDir);

            // The user script replaces the $LANG placeholder with the string form of
            // Model.App.Language, so pages see the client language in a global rhDesktop object.
            var cfg = new WebConfig
            {
                LogPath = logDir,
                LogLevel = LogLevel.None,
                UserScript = "(function() {rhDesktop = {'language':'$LANG', 'WTF':'Yes'};})();".Replace("$LANG", Model.App.Language.ToString()),
                AdditionalOptions = new[] { "--disable-audio", "--disable-cache", "--disable-application-cache" },
                UserAgent = "DesktopMessage\tMozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/535.19 (KHTML, like Gecko) Chrome/18.0.1003.1 Safari/535.19 Awesomium/1.7.1 Cobrowse3"
            };

            // Zero or a negative value leaves remote debugging off.
            if (JavascriptDebugger > 0)
            {
                cfg.RemoteDebuggingPort = JavascriptDebugger;
            }

            WebCore.Initialize(cfg, true);
        }

        #region Help
        public void ShowHelp()
        {
            new CobrowseHelp().Show();
        }
        #endregion

        #region Preview or request cobrowse
        public FrameworkElement PreviewWeb;

        public int JavascriptDebugger { get; set; }

        public event Action PreviewWebChanged;

        /// <summary>
        /// Replaces any earlier element without checking who set it.
        /// </summary>
        public void SetPreviewCobrowse(FrameworkElement element)
        {
            PreviewWeb = element;
            if (PreviewWebChanged != null)
                PreviewWebChanged();
        }

        public void ClearPreviewCobrowse(FrameworkElement element)
        {
            // Only the element that is currently shown can clear itself, so a late clear from an
            // older element does not remove a newer preview.
            if (ReferenceEquals(PreviewWeb, element) == false)
                return;

            PreviewWeb = null;
            if (PreviewWebChanged != null)
                PreviewWebChanged();
        }

        #endregion

        #region bound properties

        #region PropertyChanged

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps it from becoming null if the last subscriber
            // detaches between the check and the call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public Panel PreviewHolder { get; set; }

        private bool _previewVisible;
        public bool PreviewVisible
        {
            get { return _previewVisible; }
            set
            {
                // Setting the same value returns early and raises no notification.
                if (value == _previewVisible) return;
                _previewVisible = value;
                OnPropertyChanged("PreviewVisible");
            }
        }
        #endregion
    }
}
