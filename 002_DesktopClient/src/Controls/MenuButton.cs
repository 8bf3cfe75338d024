using System.Windows;
using System.Windows.Controls.Primitives;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Toggle button that opens a popup menu while checked. The template holds the popup (open
    /// while IsChecked) and the menu element named "menu", which derived buttons reach through
    /// _menu.
    /// </summary>
    public class MenuButton : ToggleButton
    {
        protected FrameworkElement _menu;

        public CustomPopupPlacementCallback CustomPopupPlacementCallback { get; set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _menu = GetTemplateChild("menu") as FrameworkElement;
        }
    }
}
