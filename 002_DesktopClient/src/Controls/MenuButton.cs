using System.Windows;
using System.Windows.Controls.Primitives;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Toggle button that opens a popup menu while checked. The template holds the popup (open
    /// while IsChecked, placed by CustomPopupPlacementCallback when set) and the menu element
    /// named "menu", which derived buttons reach through _menu.
    /// </summary>
    public class MenuButton : ToggleButton
    {
        public static readonly DependencyProperty CustomPopupPlacementCallbackProperty =
            DependencyProperty.Register("CustomPopupPlacementCallback", typeof(CustomPopupPlacementCallback), typeof(MenuButton), new PropertyMetadata(null));

        protected FrameworkElement _menu;

        public CustomPopupPlacementCallback CustomPopupPlacementCallback
        {
            get { return (CustomPopupPlacementCallback)GetValue(CustomPopupPlacementCallbackProperty); }
            set { SetValue(CustomPopupPlacementCallbackProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _menu = GetTemplateChild("menu") as FrameworkElement;
        }
    }
}
