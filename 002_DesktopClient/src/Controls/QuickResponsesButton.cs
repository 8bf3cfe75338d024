using System;
using System.Windows;
using System.Windows.Controls;

using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Model.Settings;
using System.Windows.Controls.Primitives;
using DesktopClient.Window;
using EventArgs = DesktopClient.Model.EventArgs;


namespace DesktopClient.Controls
{
    /// <summary>
    /// Adds no behavior to MenuButton; it only sets its own default style key, so its look comes
    /// from the QuickResponsesButton style.
    /// </summary>
    public class QuickResponsesButton : MenuButton
    {
        public QuickResponsesButton()
        {
            DefaultStyleKey = typeof(QuickResponsesButton);
        }
    }
}
