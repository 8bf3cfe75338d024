/*
 * Button with a CornerRadius dependency property, zero on every corner by default. Setting
 * DefaultStyleKey makes WPF look up a style keyed by ButtonExtended instead of Button's.
 */
namespace DesktopClient.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public class ButtonExtended: Button
    {
        public ButtonExtended()
            : base()
        {
            this.DefaultStyleKey = typeof(ButtonExtended);
        }

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(ButtonExtended), new PropertyMetadata(new CornerRadius()));
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
    }
}
