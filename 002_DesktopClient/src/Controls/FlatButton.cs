/*
 * A Button that resolves its default style by its own type.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Controls
{
    public class FlatButton : Button
    {
        public FlatButton()
        {
            this.DefaultStyleKey = typeof(FlatButton);
        }
    }
}
