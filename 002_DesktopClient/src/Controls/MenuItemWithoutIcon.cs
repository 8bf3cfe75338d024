/*
 * Menu item styled by a theme style keyed to its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Controls {
	public class MenuItemWithoutIcon : MenuItem {

		public MenuItemWithoutIcon() {
			this.DefaultStyleKey = typeof(MenuItemWithoutIcon);
		}
	}
}
