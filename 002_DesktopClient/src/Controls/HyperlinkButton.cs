/*
 * A Button whose default style is keyed by its own type, not Button's.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Controls
{
    public class HyperlinkButton : Button
    {
        public HyperlinkButton()
        {
            this.DefaultStyleKey = typeof(HyperlinkButton);
        }
    }
}
