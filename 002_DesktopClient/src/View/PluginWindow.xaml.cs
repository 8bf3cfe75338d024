using System;
using System.Windows;
using DesktopClient.Controls;

namespace DesktopClient.View
{
    /// <summary>
    /// The plugin manager window: hosts PluginManagerControl.
    /// </summary>
    public partial class PluginWindow : RhWindow
    {
        private static PluginWindow _instance;

        /// <summary>
        /// The window is modeless and opened once; a second call brings the open one forward.
        /// The callback runs when the window closes.
        /// </summary>
        public static void Show(Action callback)
        {
            if (_instance != null)
            {
                _instance.Activate();
                return;
            }

            var window = new PluginWindow();
            window.Closed += (s, e) =>
                {
                    _instance = null;
                    if (callback != null)
                    {
                        callback();
                    }
                };
            _instance = window;
            ((Window)window).Show();
        }

        private PluginWindow()
        {
            InitializeComponent();
        }
    }
}
